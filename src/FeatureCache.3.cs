using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Body-level memoization of a feature build.
    ///
    /// A successful build is remembered, keyed by what it was computed FROM (the document,
    /// the command, its settings, and the geometry of every selected face), and on a repeat
    /// the stored body is restored instead of rebuilt. Any failure - a stream it cannot
    /// restore, a result it cannot hand over - falls back to the ordinary build.
    /// </summary>
    internal static class FeatureCache
    {
        /// <summary>
        /// Least-recently-stored entries above this count, or above this total size, are forgotten.
        /// </summary>
        private const int MaxEntries = 128;
        /// <summary>
        /// At most this many keys sharing one definition prefix are kept; the oldest of them goes
        /// first.
        /// </summary>
        private const int PerFeature = 4;
        private const long MaxBytes = 512L << 20;   // 512 MB

        /// <summary>
        /// Items are key, one saved stream per body, a shallow copy of the result, and the byte
        /// size; order runs oldest to most recent.
        /// </summary>
        private static readonly List<ValueTuple<string, List<IStream>, object, long>> _entries =
            new List<ValueTuple<string, List<IStream>, object, long>>();

        // The key is read as a definition string, and the printing is allowed two readings:
        //
        //   Exact   the whole definition, byte for byte   -> the same feature, reused
        //   Values  every NUMBER in it, in order          -> compared within a tolerance
        private static readonly List<Print> _prints = new List<Print>();
        /// <summary>
        /// Serial numbers keep distinct builds of the same signature apart in the key suffix after
        /// the final dot.
        /// </summary>
        private static int _serial;
        private const int MaxPrints = 512;

        /// <summary>
        /// After a store, hand back the bodies restored from the stored streams rather than
        /// the ones the build produced.
        /// </summary>
        public static bool RoundTrip = true;

        /// <summary>
        /// The hit/miss counters, and the trace written to feature-cache.log.
        /// </summary>
        public static int Hits, Misses;
        public static bool Trace;

        /// <summary>Off sends every build through the kernel.</summary>
        public static bool Enabled = true;

        // Tolerances for the key's numbers: relative for the area, absolute for the box and
        // the moments.
        private const double AreaTolerance = 1e-8;
        private const double LengthTolerance = 1e-9;
        private const double MomentTolerance = 1e-6;

        [DllImport("ole32.dll")]
        private static extern int CreateStreamOnHGlobal(IntPtr hGlobal, bool deleteOnRelease, out IStream stream);

        /// <summary>
        /// A face's area, its box, its triangle count, and the sums of its tessellation
        /// vertices and their second powers.
        /// </summary>
        internal static (double Area, double[] Box, int Triangles, double[] Second) Measure(Face2 face)
        {
            // Box is Xmin,Ymin,Zmin,Xmax,Ymax,Zmax; a missing box is all zeros so the key still
            // gets six numbers.
            var box = ((IFace2)face).GetBox() as double[] ?? new double[6];   // Xmin..Zmax
            var tris = ((IFace2)face).GetTessTriangles(true) as float[] ?? new float[0];
            var ov = new double[9];   // sum x,y,z, sum x2,y2,z2, sum xy,yz,zx
            // Each step reads one vertex of three floats; a trailing partial vertex is ignored.
            for (int d = 0; d + 2 < tris.Length; d += 3)
            {
                double x = tris[d], y = tris[d + 1], z = tris[d + 2];
                ov[0] += x; ov[1] += y; ov[2] += z;
                ov[3] += x * x; ov[4] += y * y; ov[5] += z * z;
                ov[6] += x * y; ov[7] += y * z; ov[8] += z * x;
            }
            // Nine floats per triangle, so 27 floats gives 3 triangles.
            return (((IFace2)face).GetArea(), box, tris.Length / 9, ov);
        }

        private sealed class Print
        {
            /// <summary>The whole definition string and the geometry signature.</summary>
            public string Exact;
            public string Key;
            /// <summary>The numbers of the key, in order.</summary>
            public double[] Values;
        }

        public static string Key(ModelDoc2 model, string feature, string settingsXml,
            IEnumerable<Face2> faces, IEnumerable<Body2> wholeBodies = null, IEnumerable<double> data = null)
        {
            if (!Enabled) return null;
            // Only counts and strings go into the hash; the measured doubles are compared by
            // tolerance instead, so tiny geometric noise does not change the signature.
            ulong h = 1469598103934665603ul;      // FNV offset basis
            var values = new List<double>();
            var tols = new List<double>();
            Action<ulong> Mix = v => { h ^= v; h *= 1099511628211ul; };
            // The 0xFF terminator keeps "ab"+"c" and "a"+"bc" from hashing alike.
            Action<string> MixS = str => { string u = str ?? ""; for (int i2 = 0; i2 < u.Length; i2++) Mix(u[i2]); Mix(0xFF); };
            Action<double, double> Val = (v, tol) => { values.Add(v); tols.Add(tol); };
            // More than this many faces in one build are summed into one record rather than
            // keyed face by face.
            Action<List<Face2>> Summed = list =>
            {
                double area = 0; long nTri = 0;
                // An empty list leaves the sentinels untouched, so its box is not added to the
                // values.
                var box = new double[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
                var mom = new double[9];
                foreach (Face2 face in list)
                {
                    var one = FeatureCache.Measure(face);
                    area += one.Area; nTri += one.Triangles;
                    for (int d = 0; d < 3; ++d) { box[d] = Math.Min(box[d], one.Box[d]); box[d + 3] = Math.Max(box[d + 3], one.Box[d + 3]); }
                    for (int d = 0; d < 9; ++d) mom[d] += one.Second[d];
                }
                Mix((ulong)list.Count); Mix((ulong)nTri);
                Val(area, AreaTolerance * Math.Abs(area) + 1e-16);
                if (list.Count > 0) { foreach (double v in box) Val(v, LengthTolerance); }
                // The moment tolerance grows with face count: 500 faces allow 5e-6.
                foreach (double v in mom) Val(v, MomentTolerance * Math.Max(1, list.Count / 100.0));
            };
            MixS(model != null ? model.GetPathName() : null);
            MixS(model != null ? model.GetTitle() : null);
            // The document alone: Rename takes the first 16 hex digits of this plus the colon as
            // the document prefix.
            ulong decisive = h;
            MixS(settingsXml);
            var faceList = (faces ?? Enumerable.Empty<Face2>()).ToList();
            Mix((ulong)faceList.Count);
            // Up to 64 faces are keyed one by one, in selection order, so the same faces in
            // another order give a different build.
            if (faceList.Count <= 64)
            {
                foreach (Face2 face in faceList)
                {
                    var one = FeatureCache.Measure(face);
                    Mix((ulong)one.Triangles);
                    Val(one.Area, AreaTolerance * Math.Abs(one.Area) + 1e-16);
                    foreach (double v in one.Box) Val(v, LengthTolerance);
                    foreach (double v in one.Second) Val(v, MomentTolerance);
                }
            }
            else
            {
                Summed(faceList);
            }
            foreach (Body2 body in (wholeBodies ?? Enumerable.Empty<Body2>()).Where(b => b != null))
            {
                Mix(0xABCDEFUL);
                Summed(((body as IBody2).GetFaces() as object[] ?? new object[0]).Cast<Face2>().ToList());
            }
            if (data != null)
            {
                Mix(0xDA7AUL);
                int count = 0;
                foreach (double v in data) { Val(v, LengthTolerance); ++count; }
                Mix((ulong)count);
            }
            // Layout is document hash, colon, feature, bar, full hash; Put and Rename parse keys
            // by these separators.
            string signature = $"{decisive:X16}:{feature}|{h:X16}";
            // Admit an earlier definition only when its exact print matches and every one of
            // its numbers agrees with this one within its tolerance.

            double near = 0;   // the closest NON-match of this exact definition, for the log
            // Newest prints first, so the most recent matching build wins.
            for (int d = _prints.Count - 1; d >= 0; --d)
            {
                Print p = _prints[d];
                if (p.Exact != signature || p.Values.Length != values.Count) continue;
                double r = 0;
                // The loop stops early once any number is beyond tolerance; NaN matches only NaN.
                for (int i = 0; i < values.Count && r <= 1; ++i)
                {
                    double a = values[i], b = p.Values[i];
                    r = Math.Max(r, double.IsNaN(a) || double.IsNaN(b) ? (double.IsNaN(a) && double.IsNaN(b) ? 0 : 2)
                        : Math.Abs(a - b) / tols[i]);
                }
                // A near miss of 3 means some number differed by three times its tolerance.
                if (r > 1) { if (near == 0 || r < near) near = r; continue; }
                // A match is moved to the end so the oldest unused prints are evicted first.
                _prints.RemoveAt(d);
                _prints.Add(p);
                Note($"{feature}: {signature.Substring(signature.LastIndexOf('|') + 1)}, {values.Count} numbers" +
                     $" as build {p.Key.Substring(p.Key.LastIndexOf('.') + 1)} (within {r:0.###} of the tolerance)");
                return p.Key;
            }
            string key = $"{signature}.{++_serial}";
            _prints.Add(new Print { Exact = signature, Values = values.ToArray(), Key = key });
            // Only one print over the limit is ever removed, since one is added per call.
            if (_prints.Count > MaxPrints) _prints.RemoveAt(0);
            Note($"{feature}: {signature.Substring(signature.LastIndexOf('|') + 1)}, {values.Count} numbers: new, build {_serial}" +
                 (near > 0 ? $" (the nearest earlier one {near:0.#} x the tolerance off)" : ""));
            return key;
        }

        /// <summary>Provenance for the driver log (FeatureCache.Note is private).</summary>
        public static void TraceLine(string text) { Note(text); }

        /// <summary>
        /// A feature was renamed in the tree: the feature's name is part of its key, so the
        /// remembered entries and prints of the old name follow it to the new one. Whatever
        /// was remembered under the new name before is forgotten first.
        /// </summary>
        public static void Rename(ModelDoc2 model, string from, string to)
        {
            if (from == null || to == null || from == to || _entries.Count == 0) return;
            // Any model with Enabled on gives a key; the 17 characters are the 16-digit hash and
            // the colon.
            string doc = Key(model, "", null, null, null, null)?.Substring(0, 17);
            if (doc == null) return;

            bool re(string key, string name, out string rest)
            {
                rest = null;
                if (!key.StartsWith(doc + name, StringComparison.Ordinal)) return false;
                rest = key.Substring(doc.Length + name.Length);
                // The separator check stops feature "A" from matching "AB".
                return rest.StartsWith("|", StringComparison.Ordinal) || rest.StartsWith("#", StringComparison.Ordinal);
            }

            // Entries already under the new name are dropped first so the moved ones cannot
            // collide with them.
            for (int i = _entries.Count - 1; i >= 0; --i)
                if (re(_entries[i].Item1, to, out string _))
                    Drop(i);
            _prints.RemoveAll(print => re(print.Key, to, out string _));
            int moved = 0;
            for (int i = 0; i < _entries.Count; ++i)
            {
                if (!re(_entries[i].Item1, from, out string rest)) continue;
                var e = _entries[i];
                // Streams and result are moved, not copied, so no release happens here.
                _entries[i] = new ValueTuple<string, List<IStream>, object, long>(doc + to + rest, e.Item2, e.Item3, e.Item4);
                ++moved;
            }
            // The print moves rather than forgets: the name is part of its definition.
            foreach (var print in _prints)
            {
                if (re(print.Key, from, out string rest)) print.Key = doc + to + rest;
                if (re(print.Exact, from, out string er)) print.Exact = doc + to + er;
            }
            if (moved > 0) Note($"{from} -> {to}: {moved} entr(ies) renamed");
        }

        private static void Note(string text)
        {
            if (!Trace) return;
            try
            {
                File.AppendAllText(Path.Combine(AppPaths.Local, "feature-cache.log"),
                    string.Format("{0:HH:mm:ss.f}   {1}{2}", DateTime.Now, text, Environment.NewLine));
            }
            catch (Exception) { }
        }

        public static List<Body2> Get<TResult>(Modeler modeler, string key, out TResult result)
            where TResult : class
        {
            result = null;
            if (key == null) return null;
            // Exact key match; tolerance matching already happened in Key.
            int i = _entries.FindIndex(e => e.Item1 == key);
            if (i < 0) { ++Misses; Note($"miss ({_entries.Count} entries)"); return null; }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var e = _entries[i];
            var streams = e.Item2;
            var unreal = e.Item3;
            var bodies = RestoreBodies(modeler, streams);
            // A restore failure or a result of another type discards the entry for good, releasing
            // its streams.
            if (bodies == null || (unreal != null && !(unreal is TResult))) { Drop(i); ++Misses; Note("hit, but not restored"); return null; }
            // A hit counts as a use: the most recently used entry goes last.
            _entries.RemoveAt(i);   // a hit counts as a use: most recent stored goes last
            _entries.Add(e);
            ++Hits;
            Note($"hit: {bodies.Count} bod(ies) restored in {sw.Elapsed.TotalSeconds:0.00} s");
            // The caller receives a copy, so changes to it never reach the stored result.
            result = Clone(unreal as TResult);
            return bodies;
        }

        /// <summary>
        /// Stores the built bodies and, with RoundTrip on, hands back the bodies restored from
        /// the stored streams; the built ones when that fails.
        /// </summary>
        public static List<Body2> PutAndTake(Modeler modeler, string key, List<Body2> bodies, object result,
            bool cancelled = false)
        {
            Put(key, bodies, result, cancelled);
            // With nothing stored, the built bodies are the only ones to return.
            if (key == null || cancelled || !RoundTrip) return bodies;
            int i = _entries.FindIndex(e => e.Item1 == key);
            if (i < 0) return bodies;
            var restored = RestoreBodies(modeler, _entries[i].Item2);
            if (restored == null || restored.Count != bodies.Count)
            {
                Note("kept, but not restored: the built bodies are returned");
                // The entry stays, since a later Get may still restore it.
                return bodies;   // keep the cache entry
            }
            return restored;
        }

        /// <summary>
        /// Stores the bodies under the key, keeping at most PerFeature entries per feature and
        /// the whole memory within MaxEntries and MaxBytes.
        /// </summary>
        public static void Put(string key, IList<Body2> bodies, object result, bool cancelled = false)
        {
            if (key == null) return;
            if (cancelled || bodies == null || bodies.Count == 0 || bodies.Any(b => b == null))
                { Note("not stored (cancelled / nothing)"); return; }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var streams = SaveBodies(bodies);
            if (streams == null) return;
            Note($"stored: {bodies.Count} bod(ies) saved in {sw.Elapsed.TotalSeconds:0.00} s");
            // The prefix up to and including the bar groups every build of one document and
            // feature.
            string feature = key.Substring(0, key.LastIndexOf('|') + 1);
            // Re-storing a key replaces the earlier entry and releases its streams.
            for (int i = _entries.Count - 1; i >= 0; --i) if (_entries[i].Item1 == key) Drop(i);

            {
                int n = Enumerable.Count(_entries, e => e.Item1.StartsWith(feature, StringComparison.Ordinal));
                // The index steps back after each drop since removal shifts the rest down.
                for (int i = 0; i < _entries.Count && n >= PerFeature; ++i)
                    if (_entries[i].Item1.StartsWith(feature, StringComparison.Ordinal)) { Drop(i); --i; --n; }
            }
            long size = streams.Sum(Size);
            _entries.Add(new ValueTuple<string, List<IStream>, object, long>(key, streams, Clone(result), size));
            while (_entries.Count > 1 && (_entries.Count > MaxEntries || _entries.Sum(e => e.Item4) > MaxBytes)) Drop(0);
            Note($"{_entries.Count} entr(ies), {_entries.Sum(e => e.Item4) / 1048576.0:0.0} MB");
        }

        internal static List<IStream> SaveBodies(IList<Body2> bodies)
        {
            var list = new List<IStream>();
            try
            {
                foreach (var body in bodies)
                {
                    IStream st;
                    // deleteOnRelease true frees the memory when the stream is released, which
                    // Drop relies on.
                    if (CreateStreamOnHGlobal(IntPtr.Zero, true, out st) != 0 || st == null)
                    { Note("no stream"); Release(list); return null; }
                    // The stream is listed before Save so a failing save still releases it.
                    list.Add(st);
                    (body as IBody2).Save(st);
                }
            }
            catch (Exception e) { Note("save failed: " + e.Message); Release(list); return null; }
            return list;
        }

        internal static List<Body2> RestoreBodies(Modeler modeler, List<IStream> streams)
        {
            var list = new List<Body2>();
            try
            {
                foreach (var st in streams)
                {
                    // Rewind is needed because Save and earlier restores leave the position at the
                    // end.
                    st.Seek(0, 0, IntPtr.Zero);
                    var body = (modeler as IModeler).Restore(st) as Body2;
                    // On a null body, bodies restored before it are simply returned to no one.
                    if (body == null) return null;
                    list.Add(body);
                }
            }
            catch (Exception e) { Note("restore failed: " + e.Message); return null; }
            return list;
        }

        internal static void Release(List<IStream> streams)
        {
            foreach (var st in streams ?? new List<IStream>())
                try { Marshal.ReleaseComObject(st); } catch (Exception) { }
        }

        internal static long SavedSize(List<IStream> streams) { return (streams ?? new List<IStream>()).Sum(Size); }

        private static long Size(IStream st)
        {
            // Size failures count as 0 bytes, which leaves that entry out of the MaxBytes limit.
            try { st.Stat(out var ss, 1 /*STATFLAG_NONAME*/); return ss.cbSize; }
            catch (Exception) { return 0; }
        }

        private static void Drop(int i)
        {
            var streams = _entries[i].Item2;
            _entries.RemoveAt(i);
            Release(streams);
        }

        /// <summary>
        /// The memory must not be the cached object: a shallow copy of the result is stored
        /// and handed back.
        /// </summary>
        private static T Clone<T>(T o) where T : class
        {
            // Strings are immutable and returned as they are.
            if (o == null || o is string) return o;
            var member = typeof(object).GetMethod("MemberwiseClone",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Shallow only: arrays and objects inside the result are still shared with the stored
            // copy.
            return (T)member.Invoke(o, null);
        }
    }
}
