/*
 * Plain data holder with public mutable fields and no logic.
 */
namespace AdvancedSurfaceTools
{
    public sealed class CreaseQuad
    {
        public int Piece;
        /// <summary>
        /// Stays null until assigned, and nothing here sets or checks its size.
        /// </summary>
        public Vec2[,] Grid;
        public bool Triangle;
    }
}
