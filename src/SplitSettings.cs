using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.Xml.Serialization;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>How a solid or surface body is split into surface bodies.</summary>
    public class SplitSettings
    {
        /// <summary>
        /// The leading digit orders the property-grid categories.
        /// </summary>
        public const string OutputCat = "1 Output";

        public const int CurrentVersion = 1;
        /// <summary>
        /// Off: the body is replaced by its surface bodies. On: the body is kept and the surface bodies
        /// are added beside it.
        /// </summary>
        [Category(OutputCat), DisplayName("Keep the original body"), Description(
            "Off: the body is replaced by its surface bodies. On: the body stays as it is and the surface "
            + "bodies are added beside it.")]
        public bool KeepOriginal { get; set; }

        /// <summary>The faces that were picked on creation.</summary>
        [Browsable(false)]
        public string FaceSignature { get; set; } = "";
        [XmlAttribute("version")]
        [Browsable(false)]
        public int Version { get; set; }
        public string ToXml()
        {
            // Stamped on every save so that FromXml can compare a stored version against
            // CurrentVersion before reading it.
            Version = CurrentVersion;                   // a new save is the current release
            using (var w = new StringWriter()) { Serializer.Serialize(w, this); return w.ToString(); }
        }
        public static SplitSettings FromXml(string xml)
        {
            // The version is checked on the raw text before deserializing, so a mismatch is
            // reported under the feature name rather than surfacing as a serializer error.
            SettingsVersion.Check(xml, CurrentVersion, "Split Body");
            using (var r = new StringReader(xml)) return (SplitSettings)Serializer.Deserialize(r);
        }
        /// <summary>
        /// One serializer is shared by ToXml and FromXml; building an XmlSerializer per call is
        /// costly.
        /// </summary>
        private static readonly System.Xml.Serialization.XmlSerializer Serializer =
            new System.Xml.Serialization.XmlSerializer(typeof(SplitSettings));
    }
}
