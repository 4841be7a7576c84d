/*
 * Stores each run's segment and point ids as comma-joined integer strings so they serialize as
 * plain XML text. Output parses them into SketchOutput tuple sets, Take writes them back, and
 * Owns/OwnsPoint check membership by rebuilding that string. MappedStore round-trips its run list
 * through XmlSerializer as a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace AdvancedSurfaceTools
{
    public static partial class Generator
    {
    }
    public class MappedRun
    {
        /// <summary>
        /// Defaults to a fresh hyphen-free GUID; deserialization overwrites it with the stored
        /// value.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public List<string> Faces { get; set; } = new List<string>();
        public List<string> Segments { get; set; } = new List<string>();
        public List<string> Points { get; set; } = new List<string>();
        public string SettingsXml { get; set; }
        /// <summary>
        /// Strings with the wrong part count are dropped, e.g. "3,7" is not a segment, while a
        /// non-integer part makes int.Parse throw.
        /// </summary>
        public SketchOutput Output(string docTitle, string sketchName) => new SketchOutput
        {
            DocTitle = docTitle,
            SketchName = sketchName,
            SegmentIds = new HashSet<(int, int, int)>(Segments.Select(s => s.Split(',').Select(int.Parse).ToArray()).Where(a => a.Length == 3).Select(a => (a[0], a[1], a[2]))),
            PointIds = new HashSet<(int, int)>(Points.Select(s => s.Split(',').Select(int.Parse).ToArray()).Where(a => a.Length == 2).Select(a => (a[0], a[1]))),
        };
        public void Take(SketchOutput o)
        {
            // Replaces both lists but leaves Faces; the comma-only format must match Owns and
            // OwnsPoint exactly.
            Segments = o.SegmentIds.Select(t => $"{t.Item1},{t.Item2},{t.Item3}").ToList();
            Points = o.PointIds.Select(t => $"{t.Item1},{t.Item2}").ToList();
        }
        public bool Owns(int type, int a, int b) => Segments.Contains($"{type},{a},{b}");
        public bool OwnsPoint(int a, int b) => Points.Contains($"{a},{b}");
    }
    public class MappedStore
    {
        /// <summary>
        /// Built once and shared by every call.
        /// </summary>
        static readonly System.Xml.Serialization.XmlSerializer Serializer =
            new System.Xml.Serialization.XmlSerializer(typeof(MappedStore));

        public List<MappedRun> Runs { get; set; } = new List<MappedRun>();

        public string ToXml()
        {
            using (var w = new System.IO.StringWriter())
            {
                Serializer.Serialize(w, this);
                return w.ToString();
            }
        }
        public static MappedStore FromXml(string xml)
        {
            using (var r = new System.IO.StringReader(xml))
                return (MappedStore)Serializer.Deserialize(r);
        }
    }
}
