using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// One family of parallel straight lines to snap to (folded over 180°).
    /// </summary>
    public sealed class LineFamily
    {
        /// <summary>
        /// Unit direction of the family's lines.
        /// </summary>
        public Vec2 Dir;

        /// <summary>
        /// Unit normal (perpendicular to Dir, sign chosen for the local frame).
        /// </summary>
        public Vec2 Normal;

        /// <summary>
        /// Spacing between consecutive lines of the family.
        /// </summary>
        public double Spacing;

        /// <summary>
        /// Offset of the lattice passing through the local origin, along Normal.
        /// </summary>
        public double Ref;

        /// <summary>
        /// The family's direction as an angle measured from the local frame's X axis.
        /// </summary>
        public double LocalAngle;

        /// <summary>
        /// Whether segment ends may be snapped onto these lines.
        /// </summary>
        public bool Snappable = true;
    }
}
