namespace AdvancedSurfaceTools
{
    /// <summary>
    /// One side of the pattern frame: a straight border segment or a polyline tracing the outline body. Loop says which loop of an outline body the side is in (0 = the main outline, larger = the inner loops).
    /// </summary>
    public sealed class OutlineSide
    {
        /// <summary>
        /// The matching in FollowEdge.Toggle compares this Number, so it identifies the side.
        /// </summary>
        public int Number;
        public int Loop;
        public Vec2[] Points;
        public Vec2 Mid;
        public double Length;
    }
}
