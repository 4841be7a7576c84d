using System;
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    public class Piece3D
    {
        public Vec3[] Points;
        public bool Closed;
    }

    /// <summary>
    /// What one write left in a sketch: the document and sketch it went to,
    /// and the ids of the segments and points it created, so the next write
    /// to the same sketch can remove exactly those.
    /// </summary>
    public class SketchOutput
    {
        public string DocTitle;
        public string SketchName;
        /// <summary>
        /// Segments are keyed by their type as well as their id pair.
        /// </summary>
        public HashSet<(int type, int p1, int p2)> SegmentIds = new HashSet<(int, int, int)>();
        public HashSet<(int p1, int p2)> PointIds = new HashSet<(int, int)>();
    }

    /// <summary>Thrown when a generate finds no open 3D sketch (neither active
    /// nor selected in the tree) and may not create one.</summary>
    public class NoOpenSketchException : InvalidOperationException
    {
        public NoOpenSketchException()
            : base("Live update waits for an open 3D sketch. Open one in SOLIDWORKS, or click Generate to create a new one.") { }

        public NoOpenSketchException(string message) : base(message) { }
    }
}
