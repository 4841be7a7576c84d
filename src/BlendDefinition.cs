using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>One selected primitive, filed by its pick type and two ids.</summary>
    public sealed class BlendRef
    {
        [XmlAttribute] public int Type { get; set; }
        [XmlAttribute] public int Id0 { get; set; }
        [XmlAttribute] public int Id1 { get; set; }
    }

    /// <summary>One remembered blend: its choices, and the tag on the faces it made.</summary>
    public sealed class BlendDefinition
    {
        public string SourceHash { get; set; }
        public string OutputHash { get; set; }
        /// <summary>
        /// Each new definition gets a fresh 32-hex-digit id, and a deserialized record replaces it
        /// with the saved one.
        /// </summary>
        [XmlAttribute] public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public BlendSettings Settings { get; set; } = new BlendSettings();
        public List<BlendRef> Start { get; set; } = new List<BlendRef>();
        public List<BlendRef> End { get; set; } = new List<BlendRef>();
        public List<BlendRef> Output { get; set; } = new List<BlendRef>();
    }

    public sealed class BlendStore
    {
        /// <summary>
        /// One serializer is built once and shared, since building an XmlSerializer for a type is
        /// costly.
        /// </summary>
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(BlendStore));

        /// <summary>
        /// Written as the "version" attribute, so the XML format can be told apart when read back.
        /// </summary>
        [XmlAttribute("version")] public int Version { get; set; } = 1;
        public List<BlendDefinition> Blends { get; set; } = new List<BlendDefinition>();

        public string ToXml()
        {
            using (var writer = new StringWriter())
            {
                Serializer.Serialize(writer, this);
                return writer.ToString();
            }
        }

        public static BlendStore FromXml(string xml)
        {
            // Null, empty or blank text gives an empty store rather than an error, so a part with
            // no saved record reads like one with no blends.
            if (string.IsNullOrWhiteSpace(xml)) return new BlendStore();
            try
            {
                using (var reader = new StringReader(xml)) { return (BlendStore)Serializer.Deserialize(reader); }
            }
            catch (InvalidOperationException) { return new BlendStore(); }   // unreadable record: start clean
        }

        // The blend whose output holds this primitive; with sourcesToo, failing that, the blend that started or ended on it.
        public BlendDefinition Owner(int type, int id0, int id1, bool sourcesToo = false)
        {
            // Only the output lists are searched first, so a primitive a blend produced always
            // wins over one a blend merely started or ended on, even when another blend used it as
            // a source.
            var hit = Blends.FirstOrDefault(b => b.Output.Any(r => r.Type == type && r.Id0 == id0 && r.Id1 == id1));
            if (hit == null && sourcesToo)
                hit = Blends.FirstOrDefault(b => b.Start.Concat(b.End).Any(r => r.Type == type && r.Id0 == id0 && r.Id1 == id1));
            return hit;
        }
    }
}
