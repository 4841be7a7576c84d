using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    /// <summary>One retracted boundary. Faces keep their signatures; edges keep their length and midpoint.</summary>
    public class RetractItem
    {
        /// <summary>
        /// True when the item stores a face by its signature; false for an edge, including an edge
        /// that could not be read.
        /// </summary>
        public bool Face { get; set; }
        public double DistanceMm { get; set; } = 5;         // default 5 mm
        /// <summary>Fingerprint for a face: area and centroid.</summary>
        public string FaceSig { get; set; } = "";
        /// <summary>Fingerprint for an edge: length and midpoint.</summary>
        public PathItemRef Edge { get; set; }
        /// <summary>Stores what was picked: a face by its signature, an edge by its fingerprint.</summary>
        public static RetractItem Of(object o, double mm)
        {
            // Anything that is neither a face nor an edge gives an edge item with no fingerprint,
            // which no later pick matches.
            var f = o as Face2;
            if (f == null)
            {
                var e = o as Edge;
                return new RetractItem { DistanceMm = mm, Edge = e == null ? null : EdgeRef(e) };
            }
            return new RetractItem { Face = true, DistanceMm = mm, FaceSig = FeatureChecks.Signature(new[] { f }) };
        }
        /// <summary>An edge fingerprint from the edge itself: its length and its midpoint.</summary>
        internal static PathItemRef EdgeRef(Edge e)
        {
            // A coarser chord than the reader's own 1e-6, but the same edge fingerprints the same
            // whichever way it is stored or matched.
            var pts = RetractReader.EdgePts(e, 1e-5);
            if (pts == null || pts.Count < 2) { return null; }
            // Length is the sum of the chords, so a quarter circle of radius 10 reads slightly
            // under 15.708.
            double total = 0; for (int k = 1; k < pts.Count; k++) { total += (pts[k] - pts[k - 1]).Length; }
            double half = total / 2, walked = 0;
            Vec3 mid = pts[0];
            for (int k = 1; k < pts.Count; k++)
            {
                double d = (pts[k] - pts[k - 1]).Length;
                // The midpoint is interpolated along the segment that crosses half the length:
                // points 0, 4, 10 on a line give total 10, half 5, midpoint at 5. The Max guards a
                // zero-length segment.
                if (walked + d >= half) { mid = pts[k - 1] + (pts[k] - pts[k - 1]) * ((half - walked) / Math.Max(d, 1e-12)); break; }
                walked += d;
            }
            return new PathItemRef { Segment = false, Length = total, MidX = mid.X, MidY = mid.Y, MidZ = mid.Z };
        }
        /// <summary>True when <paramref name="edge"/> is the edge this item was stored for.</summary>
        public bool IsEdge(PathItemRef edge) { return !Face && Edge != null && edge != null && PathBodies.Matches(edge, Edge); }
        
        /// <summary>True when <paramref name="o"/> (an edge or a face) is what this item was stored for.</summary>
        public bool Is(object o)
        {
            // Signatures are parsed with the invariant culture, so a comma decimal separator in
            // the user's locale does not break them.
            double[] P(string sig)
            {
                return sig.Split(';').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            }
            // An item aimed at an edge matches the edge itself, not any face belonging to it.
            var edge = o as Edge;
            if (edge != null) { return !Face && Edge != null && PathBodies.Matches(EdgeRef(edge), Edge); }
            var f = o as Face2;
            // An edge item never matches a face, and a face item with no stored signature matches
            // nothing.
            if (f == null || !Face || string.IsNullOrEmpty(FaceSig)) { return false; }
            double[] a = P(FaceSig), b = P(FeatureChecks.Signature(new[] { f }));
            // Area agrees within 0.1 % (or 1e-3 for areas under 1), and the centroids within a
            // distance of 1 in the signature's units.
            return Math.Abs(a[0] - b[0]) <= 1e-3 * Math.Max(1, a[0])
                && Math.Sqrt((a[1] - b[1]) * (a[1] - b[1]) + (a[2] - b[2]) * (a[2] - b[2]) + (a[3] - b[3]) * (a[3] - b[3])) < 1.0;
        }
    }

    public class RetractSettings
    {
        [Category(QualityCat), DisplayName("Step (mm)"), Description("The longest step along the edges and along the way "
            + "inward: smaller follows curved edges more closely, but takes longer."), MinValue(0.05)]
        public double StepMm { get; set; } = 0.5;

        [Category(RetractCat), DisplayName("Round corners"), Description("Where two retracted edges leave a gap between them "
            + "(around a hole that grows): rounded corners instead of sharp ones (the retracted lines extended until they meet).")]
        public bool RoundCorners { get; set; }

        /// <summary>
        /// The distance for a pick with no stored item; it is hidden from the property grid.
        /// </summary>
        [Browsable(false), DisplayName("Distance (mm)"), Description("How far the next picks retract: each pick keeps the distance set when it was picked.")]
        public double NewDistanceMm { get; set; } = 5;
        [Browsable(false)]
        public List<RetractItem> Items { get; set; } = new List<RetractItem>();

        /// <summary>
        /// Written as an XML attribute so the version can be checked before the whole document is
        /// deserialized.
        /// </summary>
        [XmlAttribute("version"), Browsable(false)]
        public int Version { get; set; }

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(RetractSettings));

        /// <summary>
        /// Version is set on every save, so saved XML always carries the current version.
        /// </summary>
        public string ToXml() { Version = CurrentVersion; using (var w = new StringWriter()) { Serializer.Serialize(w, this); return w.ToString(); } }
        public static RetractSettings FromXml(string xml)
        {
            // The version is checked before deserializing.
            SettingsVersion.Check(xml, CurrentVersion, "Retract Surface");
            using (var r = new StringReader(xml)) { return (RetractSettings)Serializer.Deserialize(r); }
        }
        /// <summary>
        /// A deep copy by a round trip through XML, which also stamps the current version.
        /// </summary>
        public RetractSettings Clone() { return FromXml(ToXml()); }

        public const int CurrentVersion = 1;
        public const string RetractCat = "1 Retract";
        public const string QualityCat = "9 Quality";
    }
}
