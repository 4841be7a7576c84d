using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using SolidWorks.Interop.sldworks;

// Building surface bodies through their saved stream, as whole tiles, whole
// cells and single facets. One body is built as it stands, its stream is
// replayed with the coordinates replaced, which displaces every facet while
// every face keeps the id given to it.

namespace AdvancedSurfaceTools {
    internal sealed class GeoStreams {

        internal static bool Enabled = true;
        internal static int TileFacets = 200;
        internal static int MinRepeats = 3;        // a pattern used at least this often gets a template

        // The templates kept for as long as the program runs, across bodies,
        // models and assemblies, so that one body's template serves all the
        // others. The least recently used are discarded beyond 256 MB.
        sealed class Template {
            public FacetShape Shape;
            public StreamTemplate Stream;
            public long Used;
        }
        private static readonly Dictionary<(ulong, ulong, int), List<Template>> Kept =
            new Dictionary<(ulong, ulong, int), List<Template>>();
        private static readonly HashSet<(ulong, ulong, int)> NoTemplate = new HashSet<(ulong, ulong, int)>();
        private static long _clock, _keptBytes;
        private const long MaxBytes = 256L * 1024 * 1024;
        private readonly Modeler _modeler;
        private readonly List<object> _keep;

        public int Templates, TemplatesMade, Tiles, TileFacetsDone, Cells, CellFacetsDone, Singles,
            Refused, Faulty;
        public double TemplateSeconds, RestoreSeconds, ShapeSeconds;

        public GeoStreams(Modeler modeler, List<object> keep) { _modeler = modeler; _keep = keep; }

        public string Text() {
            string s = string.Format("restored: {0:N0} facets as {1} tile(s) + {2:N0} as {3} cell(s) + {4:N0} one by one " +
                "({5:0.00} s; shapes {6:0.00} s; ", TileFacetsDone, Tiles, CellFacetsDone, Cells, Singles,
                RestoreSeconds, ShapeSeconds) + string.Format("{0} template(s) made in {1:0.00} s, {2} in use)",
                TemplatesMade, TemplateSeconds, Templates);
            if (Refused > 0) s += string.Format(", {0} not restored", Refused);
            if (Faulty > 0) s += string.Format(", {0} in tiles with faults: as before", Faulty);
            return s;
        }

        // A body's bytes saved and back (Save/Restore through an in-memory stream).
        [DllImport("ole32.dll")]
        private static extern int CreateStreamOnHGlobal(IntPtr hGlobal, bool deleteOnRelease, out IStream stream);

        private static byte[] Saved(Body2 body) {
            // A null result means the stream could not be created; callers treat it as no
            // template.
            if (CreateStreamOnHGlobal(IntPtr.Zero, true, out IStream ms) != 0 || ms == null) return null;
            try {
                ((IBody2)body).Save(ms);
                // The stream's size gives the buffer length; the stream is rewound before reading
                // because Save leaves its position at the end.
                ms.Stat(out System.Runtime.InteropServices.ComTypes.STATSTG st, 1 /* STATFLAG_NONAME */);
                var bytes = new byte[st.cbSize];
                ms.Seek(0, 0, IntPtr.Zero);
                ms.Read(bytes, bytes.Length, IntPtr.Zero);
                return bytes;
            } finally { Marshal.FinalReleaseComObject(ms); }
        }
        private Body2 Restored(byte[] bytes) {
            if (CreateStreamOnHGlobal(IntPtr.Zero, true, out IStream ms) != 0 || ms == null) return null;
            try {
                ms.Write(bytes, bytes.Length, IntPtr.Zero);
                // Rewound so the modeler reads from the first byte that was written.
                ms.Seek(0, 0, IntPtr.Zero);
                return ((IModeler)_modeler).Restore(ms) as Body2;
            } catch { return null; } finally { Marshal.FinalReleaseComObject(ms); }
        }

        // The template for a facet shape, kept or built once from the shape's
        // own nets, null where there is none.
        Template Lookup(FacetShape shape) {
            // The hashes alone may collide, so each kept template under a key is compared in full
            // with Same before it is used.
            var key = (shape.Hash1, shape.Hash2, shape.Points);
            if (Kept.TryGetValue(key, out List<Template> found))
                foreach (var kept in found)
                    if (kept.Shape.Same(shape)) { kept.Used = ++_clock; return kept; }
            return null;
        }

        Template TemplateFor(FacetShape shape, IList<double[,,]> nets) {
            Template template = Lookup(shape);
            if (template != null) return template;
            var key = (shape.Hash1, shape.Hash2, shape.Points);
            if (NoTemplate.Contains(key)) return null;
            var watch = Stopwatch.StartNew();
            try {
                // Distinct gives null when the shape's numbers cannot serve as a template, and
                // then no body is built at all.
                double[] base0 = StreamTemplate.Distinct(shape.Numbers(nets));
                if (base0 != null) {
                    List<double[,,]> facets = shape.Nets(base0);
                    Body2 sheet = null;
                    // One facet becomes a plain sheet from its surface; several facets are sewn
                    // into one sheet that must hold exactly one face per facet.
                    if (facets.Count == 1) {
                        Surface surface = DisplaceWriter.Create(_modeler, facets[0]);
                        if (surface != null) {
                            _keep.Add(surface);
                            sheet = ((IModeler)_modeler).CreateSheetFromSurface(surface,
                                new double[] { 0, 1, 0, 1 }) as Body2;
                        }
                        if (sheet != null)
                            foreach (Face2 face in (object[])((IBody2)sheet).GetFaces())
                                ((IFace2)face).SetFaceId(StreamTemplate.LabelA(0));
                    } else {
                        Body2[] singles = facets.Select((n, k) => Facet(n, StreamTemplate.LabelA(k))).ToArray();
                        if (singles.All(x => x != null)) {
                            int error = 0;
                            var joined = (((IModeler)_modeler).CreateBodiesFromSheets2(singles, 1, 1e-6, ref error)
                                as object[])?.Cast<Body2>().ToList();
                            // Sewing that splits into more bodies or merges faces would break the
                            // one-face-per-label mapping, so such a result is not used.
                            if (joined != null && joined.Count == 1 && ((IBody2)joined[0]).GetFaceCount() == facets.Count)
                                sheet = joined[0];
                            // The single facet bodies are kept alive for as long as the caller's
                            // list lives, whether or not the sewing worked.
                            _keep.AddRange(singles);
                        }
                    }
                    if (sheet != null) {
                        _keep.Add(sheet);
                        byte[] bytes = Saved(sheet);
                        StreamTemplate stream = bytes == null ? null : StreamTemplate.Find(bytes, base0);
                        // Every facet's label must be found in the stream, else faces of restored
                        // bodies could not be given their callers' labels.
                        if (stream != null && !stream.FindLabels(facets.Count)) {
                            Log.Info("Geo", string.Format("a facet template of {0} facet(s): its faces' labels were " +
                                "not found in its stream ({1}): not used", facets.Count, stream.LabelWhy));
                            stream = null;
                        }
                        if (stream != null && MovesWhole(stream, base0, sheet))
                            template = new Template { Shape = shape, Stream = stream, Used = ++_clock };
                        else if (stream != null)
                            Log.Info("Geo", string.Format("a facet template of {0} facet(s) did not move as a whole: not used",
                                facets.Count));
                    }
                }
            } catch (Exception ex) { Log.Info("Geo", "a facet template was not made: " + ex.Message); }
            TemplateSeconds += watch.Elapsed.TotalSeconds;
            // A failed shape is remembered by its hash key, so later tiles of the same layout skip
            // the build and return straight away.
            if (template == null) { NoTemplate.Add(key); return null; }
            TemplatesMade++;
            if (!Kept.TryGetValue(key, out List<Template> held)) Kept[key] = held = new List<Template>();
            held.Add(template);
            _keptBytes += template.Stream.Bytes;
            // The template just added is never evicted, so the cache may stay over the limit while
            // it holds one entry or only this template remains.
            while (_keptBytes > MaxBytes && Kept.Count > 1) {
                var oldest = Kept.SelectMany(x => x.Value.Select(t => (key: x.Key, t)))
                    .Where(x => !ReferenceEquals(x.t, template)).OrderBy(x => x.t.Used).FirstOrDefault();
                // A null entry here means only the new template is left to drop, so the loop stops
                // instead of spinning.
                if (oldest.t == null) break;
                Kept[oldest.key].Remove(oldest.t);
                if (Kept[oldest.key].Count == 0) Kept.Remove(oldest.key);
                _keptBytes -= oldest.t.Stream.Bytes;
            }
            return template;
        }

        // Replayed with changed coordinates, must change the whole body - box and
        // faces - and keep its faces' ids, else a stream like this belongs to
        // another field and is not used.
        bool MovesWhole(StreamTemplate stream, double[] numbers, Body2 body) {
            // An uneven shift per axis, so a stream that mixes up x, y and z, or leaves one
            // untouched, shows in the box check below.
            var shift = new[] { 0.37, -0.51, 0.23 };
            var moved = new double[numbers.Length];
            for (int i = 0; i < numbers.Length; i++) moved[i] = numbers[i] + shift[i % 3];
            Body2 probe = Restored(stream.With(moved, Enumerable.Range(0, stream.Faces).Select(k => 7 + k).ToList()));
            // Every face is looked up by the label given to it; were one not
            // there, none of them would come back and no difference in size would
            // be found at all, so the template would pass as proved.
            var ids = probe?.GetFaces() is object[] re
                ? re.Cast<Face2>().Select(f => ((IFace2)f).GetFaceId()).OrderBy(x => x) : Enumerable.Empty<int>();
            // The labels 7, 8, ... are compared with the ids that came back; if a label was not
            // rewritten in the stream, its face would keep the template's own id and this would
            // fail, rather than pass on an unchanged body.
            if (probe == null || !ids.SequenceEqual(Enumerable.Range(7, stream.Faces))) return false;
            if (probe == null || probe.GetFaceCount() != body.GetFaceCount() ||
                probe.GetEdgeCount() != body.GetEdgeCount()) return false;
            var a = (double[])body.GetBodyBox(); var b = (double[])probe.GetBodyBox();
            // Both corners of the box must move by exactly the shift, e.g. a min x of 2.0 must
            // become 2.37, which proves every coordinate in the stream was replaced and none is
            // left fixed.
            for (int i = 0; i < 6; i++) if (Math.Abs(b[i] - a[i] - shift[i % 3]) > 1e-6) return false;
            // A restored body that is shaped right but fails the modeler's own check is not
            // accepted either.
            return probe.Check2() == 0;
        }

        // A single facet, in the way shown in its template.
        public Body2 Facet(double[,,] net, int label) {
            var watch = Stopwatch.StartNew();
            FacetShape shape = FacetShape.Of(new[] { net });
            ShapeSeconds += watch.Elapsed.TotalSeconds;
            Template template = TemplateFor(shape, new[] { net });
            if (template == null) return null;
            watch.Restart();
            Body2 body = Restored(template.Stream.With(shape.Numbers(new[] { net }), new[] { label }));
            RestoreSeconds += watch.Elapsed.TotalSeconds;
            // A restored facet must hold exactly one face, or it is counted as refused.
            if (body == null || body.GetFaceCount() != 1) { Refused++; return null; }
            return body;
        }

        // A surface split into bodies along its tiles: each tile's facets come
        // back restored from a template as one body, either a whole tile or a
        // whole cell. The facets no template took, and those in no tile, come
        // back to the caller to be built as before.
        public (List<(Body2 body, List<int> facets)> restored, List<int> rest) Joined(
                IList<double[,,]> nets, IList<int> tileOf, IList<int> labels, bool cells = false) {
            var restored = new List<(Body2, List<int>)>();
            var rest = new List<int>();
            var watch = Stopwatch.StartNew();
            var groups = new Dictionary<int, List<int>>();
            for (int i = 0; i < nets.Count; i++) {
                // A negative tile number means the facet is in no tile and is built as before.
                if (tileOf[i] < 0) { rest.Add(i); continue; }
                if (!groups.TryGetValue(tileOf[i], out List<int> group)) groups[tileOf[i]] = group = new List<int>();
                group.Add(i);
            }
            var shapes = groups.Values.Where(g => g.Count > 1).Select(g =>
                (tile: g, shape: FacetShape.Of(g.Select(i => nets[i]).ToList()))).ToList();
            // A tile of one facet gains nothing from a template and is built as before.
            foreach (var one in groups.Values.Where(g => g.Count <= 1)) rest.AddRange(one);
            var tiles = new Dictionary<(ulong, ulong, int), int>();
            foreach (var (_, shape) in shapes) {
                var key = (shape.Hash1, shape.Hash2, shape.Points);
                tiles[key] = (tiles.TryGetValue(key, out int n) ? n : 0) + 1;
            }
            ShapeSeconds += watch.Elapsed.TotalSeconds;
            var used = new HashSet<Template>();
            foreach (var (tile, shape) in shapes) {
                var nets2 = tile.Select(i => nets[i]).ToList();
                var key = (shape.Hash1, shape.Hash2, shape.Points);
                // A template is built only for a layout seen at least MinRepeats times in this
                // call, but one already kept is used even for a single tile.
                Template template = tiles[key] >= MinRepeats || Lookup(shape) != null ? TemplateFor(shape, nets2) : null;
                if (template == null) { rest.AddRange(tile); continue; }
                watch.Restart();
                Body2 body = Restored(template.Stream.With(shape.Numbers(nets2), tile.Select(i => labels[i]).ToList()));
                RestoreSeconds += watch.Elapsed.TotalSeconds;
                // A body whose face count differs from the tile's facet count is dropped and its
                // facets go back to the caller.
                if (body == null || body.GetFaceCount() != tile.Count) { Refused++; rest.AddRange(tile); continue; }
                used.Add(template);
                restored.Add((body, tile));
                if (cells) { Cells++; CellFacetsDone += tile.Count; }
                else { Tiles++; TileFacetsDone += tile.Count; }
            }
            // Counts the distinct templates used in this call, so one template reused for many
            // tiles counts once.
            Templates += used.Count;
            // Sorted, since the groups and refused tiles add indices out of order.
            rest.Sort();
            return (restored, rest);
        }
    }
}
