/*
 * A picked path item as the settings keep it: a sketch segment by its sketch's name, type and ids,
 * or a model edge by its length and the midpoint of its curve (mm), so the item can be found again
 * when the feature is edited or rebuilt.
 */
namespace AdvancedSurfaceTools
{
    public class PathItemRef
    {
        /// <summary>True for a sketch segment, false for a model edge.</summary>
        public bool Segment { get; set; }
        public string Sketch { get; set; } = "";
        public int SegType { get; set; }
        public int Id0 { get; set; }
        public int Id1 { get; set; }
        public double Length { get; set; }
        public double MidX { get; set; }
        public double MidY { get; set; }
        public double MidZ { get; set; }
    }
}
