/*
 * Face names that outlast a rebuild. A feature keeps a table of names in a parameter: each entry
 * is a face's fingerprint (its box and area, to a micron) and the number it was named by. On a
 * rebuild TagFromTable gives each face of the new body the number of the entry with its
 * fingerprint, or a new number, as its face id; NamesToStore receives the table to keep and
 * TagNote a line of counts. TagRelief names a relief body: from the table, or (developer modes)
 * by the placement nearest each face. The feature numbers the faces by these ids afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    public static partial class Generator
    {
        /// <summary>The last naming's counts, for the log.</summary>
        internal static string TagNote { get => FaceTableNote; set => FaceTableNote = value; }

        /// <summary>The table text each feature's table was last read from, so the bodies of one rebuild share it.</summary>
        private static readonly Dictionary<string, string> _faceTablesFrom = new Dictionary<string, string>();

        /// <summary>
        /// Names the faces of body from the table kept in the feature (stored, read once per
        /// feature and key): the face ids of matching faces, new numbers for the rest.
        /// </summary>
        internal static void TagFromTable(Body2 body, Body2 edit, IList<Face2> faces, ModelDoc2 model, SldWorks app, string key, string stored)
        {
            List<FaceNameEntry> table;
            lock (_faceTables)
            {
                if (!_faceTables.TryGetValue(key, out table) || !_faceTablesFrom.TryGetValue(key, out var from) || from != (stored ?? ""))
                {
                    _faceTables[key] = table = ReadTable(stored);
                    _faceTablesFrom[key] = stored ?? "";
                }
            }
            foreach (var entry in table) entry.Used = false;
            int kept = 0, made = 0;
            int next = table.Count == 0 ? 1 : table.Max(e => e.Name) + 1;
            foreach (Face2 f in (object[])body.GetFaces() ?? new object[0])
            {
                byte[] print = Fingerprint(f);
                var entry = table.FirstOrDefault(e => !e.Used && e.Bytes.SequenceEqual(print));
                if (entry != null) kept++;
                else { table.Add(entry = new FaceNameEntry { Bytes = print, Name = next++ }); made++; }
                entry.Used = true;
                f.SetFaceId(entry.Name);
            }
            NamesToStore = string.Join(";", table.Select(e => e.Name + ":" + Convert.ToBase64String(e.Bytes)));
            TagNote = string.Format("{0} face(s) named from the table, {1} new, {2} in the table", kept, made, table.Count);
        }

        /// <summary>
        /// Tags the faces of a relief body for their names. Mode 5 carries them over from the
        /// table (TagFromTable, with the edit body); modes 1 to 4 give each face within four
        /// heights of a placement that placement's number (from 1), the others 0; mode 0 leaves
        /// the ids as they are.
        /// </summary>
        internal static void TagRelief(MacroFeatureData data, Body2 body, IList<Face2> faces, List<BodyPlacement> placements, Body2 edit,
            double height, int mode, ModelDoc2 model, SldWorks app, string key, string stored)
        {
            NamesToStore = null;
            TagNote = "by position";
            if (mode == 5 && stored != null && edit != null) { TagFromTable(body, edit, faces, model, app, key, stored); return; }
            if (mode < 1 || mode > 4 || placements == null || placements.Count == 0) return;
            int tagged = 0;
            foreach (Face2 f in (object[])body.GetFaces() ?? new object[0])
            {
                if (!(f.GetBox() is double[] box) || box.Length < 6) continue;
                var at = new Vec3((box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2);
                int near = Enumerable.Range(0, placements.Count).OrderBy(i => (placements[i].Origin - at).Length).First();
                bool on = (placements[near].Origin - at).Length <= 4 * height;
                f.SetFaceId(on ? near + 1 : 0);
                if (on) tagged++;
            }
            TagNote = string.Format("{0} face(s) by their placement", tagged);
        }

        /// <summary>A face known by its box and area, to a micron.</summary>
        private static byte[] Fingerprint(Face2 f)
        {
            var box = f.GetBox() as double[] ?? new double[6];
            return box.Take(6).Select(v => Math.Round(v * 1e6)).Concat(new[] { Math.Round(f.GetArea() * 1e12) })
                .SelectMany(v => BitConverter.GetBytes((long)v)).ToArray();
        }

        /// <summary>The table as NamesToStore writes it: "name:fingerprint" entries joined by ';'.</summary>
        private static List<FaceNameEntry> ReadTable(string stored)
        {
            var table = new List<FaceNameEntry>();
            foreach (var part in (stored ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = part.IndexOf(':');
                if (colon <= 0 || !int.TryParse(part.Substring(0, colon), out int name)) continue;
                try { table.Add(new FaceNameEntry { Name = name, Bytes = Convert.FromBase64String(part.Substring(colon + 1)) }); }
                catch (FormatException) { }
            }
            return table;
        }
    }
}
