/*
 * One pull direction of a mould: the reference plane it was read from, by name, and that plane's
 * normal. The normal is kept as three numbers so that the settings' XML holds it, and PullPlanes
 * refreshes them from the plane at every rebuild.
 */
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    public sealed class PullDirection
    {
        /// <summary>The reference plane's feature name.</summary>
        public string Name { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        /// <summary>For the XML reader.</summary>
        public PullDirection() { }

        public PullDirection(string name, Vec3 normal)
        {
            Name = name; X = normal.X; Y = normal.Y; Z = normal.Z;
        }

        /// <summary>The plane's normal: the direction, both ways.</summary>
        [XmlIgnore] public Vec3 Normal => new Vec3(X, Y, Z);
    }
}
