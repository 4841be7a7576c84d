/*
 * A plain holder of mesh quality figures whose only computed member is the edge-length spread
 * ratio.
 */
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    /// <summary>Topological/geometric metrics of a triangular mesh.</summary>
    public sealed class LatticeStats
    {
        public int Vertices, Triangles, Inner;
        public double SixShare;            // fraction of vertices with valence 6
        public double EdgeP5Mm, EdgeP95Mm, EdgeMeanMm; // edge-length percentiles and mean
        public double MinAngleDeg, AngleP5Deg;          // worst / 5th-percentile triangle angle
        public int Euler;                                // V - E + F
        /// <summary>
        /// The result is P95 divided by P5, so 3.0 and 1.5 give 2.0; it is 0 when P5 is not
        /// positive, which avoids dividing by zero.
        /// </summary>
        public double EdgeSpread => EdgeP5Mm > 0 ? EdgeP95Mm / EdgeP5Mm : 0;
        /// <summary>
        /// Created empty, never null, and sorted so it enumerates in ascending key order.
        /// </summary>
        public SortedDictionary<int, int> Valence = new SortedDictionary<int, int>();
    }
}
