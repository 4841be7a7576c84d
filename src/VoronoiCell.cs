namespace AdvancedSurfaceTools
{
    /// <summary>
    /// One cell of the UV Voronoi tiling: its seed, its grid coordinates, and
    /// its corners.
    /// </summary>
    public sealed class VoronoiCell
    {
        /// <summary>
        /// Seed is the cell's generating point; corners outline it in UV.
        /// </summary>
        public Vec2 Seed;
        public int I, J;
        public Vec2[] Corners;
    }
}
