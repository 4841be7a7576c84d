using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    /// <summary>One face's wrap result: its outline, the extents to compare against, and the mapper for its points.</summary>
    public class WrapResult
    {
        /// <summary>
        /// Outline and Min/Max are what the canvas takes through SetFace.
        /// </summary>
        public FaceOutline Outline;
        public Vec2 Min, Max;
        public MappingMode Mode;
        public string Label;
        public string Info;
        public string Feature;           // the wrap feature's name
        public int Faces;                // how many faces were picked
        internal SurfaceMapper Mapper;

        /// <summary>
        /// Returns an empty string instead of null, so list displays always have text to show.
        /// </summary>
        public override string ToString() { return Info ?? ""; }
    }
}
