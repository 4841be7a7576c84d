using System;
using System.Linq;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools {
    // Which fields each mode shows. A property without the attribute shows in every mode.
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class GeoModesAttribute : Attribute {
        public GeoKind[] Kinds { get; }
        /// <summary>
        /// With no kinds given, Kinds is empty and the property shows in no mode.
        /// </summary>
        public GeoModesAttribute(params GeoKind[] kinds) { Kinds = kinds; }

        public static bool Applies(System.Reflection.PropertyInfo p, GeoKind kind) {
            GeoModesAttribute a = (GeoModesAttribute)Attribute.GetCustomAttribute(p, typeof(GeoModesAttribute));
            // Properties with no GeoModes attribute show in every mode.
            return a == null || a.Kinds.Contains(kind);
        }
    }

}
