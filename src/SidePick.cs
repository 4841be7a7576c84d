/*
 * Plain data for XML serialization: the 3D point and OnModel are written only when OnModel is
 * true, Mapping only when it is non-empty, and Ignored never.
 */
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>A picked point on a face side; when it sits on the model (OnModel), also the 3D point and the side's mapping</summary>
    public class SidePick
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double PX { get; set; }

        public double PY { get; set; }

        public double PZ { get; set; }

        public bool OnModel { get; set; }

        public string Mapping { get; set; }

        /// <summary>
        /// Because Ignored is never saved, it reads false again after loading.
        /// </summary>
        [XmlIgnore]
        public bool Ignored { get; set; }

        public bool ShouldSerializePX() { return OnModel; }

        public bool ShouldSerializePY() { return OnModel; }

        public bool ShouldSerializePZ() { return OnModel; }

        public bool ShouldSerializeOnModel() { return OnModel; }

        public bool ShouldSerializeMapping() { return !string.IsNullOrEmpty(Mapping); }
    }
}
