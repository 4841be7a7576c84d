using System;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Where a pick was: normalized over the whole frame and, for sheets, the picked model point. PX/PY/PZ stay zero when the body cannot provide them; OnModel says whether they are set.
    /// </summary>
    public class SidePick
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double PX { get; set; }
        public double PY { get; set; }
        public double PZ { get; set; }
        public bool OnModel { get; set; }

        /// <summary>
        /// Optional mapping of the pick; null when none is set.
        /// </summary>
        public string Mapping { get; set; }

        /// <summary>
        /// Excluded from XML, so a reloaded pick is never ignored.
        /// </summary>
        [XmlIgnore] public bool Ignored { get; set; } // runtime-only

        /// <summary>
        /// The model point and OnModel are written only when set, so the file stays short for picks
        /// that have none.
        /// </summary>
        public bool ShouldSerializePX() { return OnModel; }
        public bool ShouldSerializePY() { return OnModel; }
        public bool ShouldSerializePZ() { return OnModel; }
        public bool ShouldSerializeOnModel() { return OnModel; }
        public bool ShouldSerializeMapping() { return !String.IsNullOrEmpty(Mapping); }
    }
}
