using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// One scattered point with its own frame on the face it was placed on.
    /// </summary>
    public struct ScatterPoint
    {
        public Vec3 P;
        public Vec3 N;   // normal of the face it lies on
        public Vec3 X;   // the point's own direction along the face
        public int Face; // index into the input faces
        public double Spacing;

        /// <summary>
        /// With N and X unit and perpendicular, this completes a right-handed frame; it is
        /// recomputed on every read, not stored.
        /// </summary>
        public Vec3 Y { get { return N.Cross(X); } } // N × X
    }

    public sealed class ScatterResult
    {
        public List<ScatterPoint> Points = new List<ScatterPoint>();
        public double AreaMm2;      // total surface area scattered, mm²
        public int Candidates;      // candidate points considered
        public bool Closed;         // the input was a closed shell
        public double Seconds;      // wall time
        public string Note;         // why it refused, or what it had to fall back on
        /// <summary>A fallback ran instead of the regular spray.</summary>
        public bool Fallback;
    }
}
