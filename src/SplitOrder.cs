/*
 * The orders in which a split-line relief cuts its lines into the faces, as the int
 * PatternSettings.SplitOrder stores them (0, the default, is BottomUp). Any other value cuts the
 * lines that cross from one face to the next first, each at a height set by its index.
 */
namespace AdvancedSurfaceTools
{
    internal static class SplitOrder
    {
        /// <summary>Each line cut in turn, the later ones over the earlier.</summary>
        public const int BottomUp = 0;
    }
}
