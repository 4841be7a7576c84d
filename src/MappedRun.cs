/*
 * Holds one drawing run in plain string form so the XML serializer can store it, and converts it
 * to and from a SketchOutput's sets of tuple ids. Take writes segment ids as "type,start,end" and
 * point ids as "polyline,index". Output parses them back. Owns and OwnsPoint rebuild the same text
 * key to test membership, so every direction must keep the same comma format with no spaces.
 */
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// What a mapped pattern sketch was drawn from, kept with the sketch so it can be redrawn.
    /// </summary>
    public class MappedRun
    {
        /// <summary>
        /// Identifies the run, so that storing it again replaces the earlier record instead of adding another.
        /// </summary>
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N");

        /// <summary>
        /// The surfaces the run was drawn from.
        /// </summary>
        public List<string> Faces { get; set; } = new List<string>();

        /// <summary>
        /// Segments the run created, as <c>type,start,end</c>.
        /// </summary>
        public List<string> Segments { get; set; } = new List<string>();

        /// <summary>
        /// Points the run created, as <c>polyline,index</c>.
        /// </summary>
        public List<string> Points { get; set; } = new List<string>();

        /// <summary>
        /// The run's settings, kept and stored as an XML string; nothing in this class parses or
        /// checks them.
        /// </summary>
        public string SettingsXml { get; set; }

        /// <summary>
        /// The sketch output this run drew: its segments and points.
        /// </summary>
        public SketchOutput Output(string docTitle, string sketchName)
        {
            // An entry with the wrong number of parts is dropped: "3,1" among the segments splits
            // into two parts and is skipped. Because int.Parse runs before that filter, a
            // non-numeric part such as "x,1,2" throws a FormatException rather than being skipped.
            return new SketchOutput
            {
                DocTitle = docTitle,
                SketchName = sketchName,
                SegmentIds = new HashSet<(int, int, int)>(Segments
                    .Select(s => s.Split(',').Select(int.Parse).ToArray()).Where(a => a.Length == 3)
                    .Select(a => (a[0], a[1], a[2]))),
                PointIds = new HashSet<(int, int)>(Points
                    .Select(s => s.Split(',').Select(int.Parse).ToArray()).Where(a => a.Length == 2)
                    .Select(a => (a[0], a[1])))
            };
        }

        /// <summary>
        /// Record what was drawn, so a segment of the pattern can be told apart from the rest of the sketch.
        /// </summary>
        public void Take(SketchOutput o)
        {
            Segments = o.SegmentIds.Select(t => t.Item1 + "," + t.Item2 + "," + t.Item3).ToList();
            Points = o.PointIds.Select(t => t.Item1 + "," + t.Item2).ToList();
        }

        /// <summary>
        /// Example: type 2, a 5, b 7 is found only if Segments holds exactly the string "2,5,7".
        /// </summary>
        public bool Owns(int type, int a, int b) => Segments.Contains(type + "," + a + "," + b);
        public bool OwnsPoint(int a, int b) => Points.Contains(a + "," + b);
    }
}
