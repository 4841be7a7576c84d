using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A generated lattice mesh with its build settings and timing.
    /// </summary>
    public sealed class LatticeMesh
    {
        public Vec3[] V, N;
        public int[] T;              // three indices per triangle
        public byte[] Kind;
        public LatticeLayout Layout;
        public int Frequency;
        public double CellSizeMm;
        public double Seconds;
        public string Phases;
        public string Note;
        internal SurfaceLattice.EdgeCurves Curves;
        public System.Func<Vec3, Vec3> OntoEdge;
        /// <summary>
        /// Each mesh starts with its own copy of SurfaceLattice.Keys, so changing it leaves the
        /// shared set alone.
        /// </summary>
        public HashSet<long> EdgeLines = new HashSet<long>(SurfaceLattice.Keys);
        public bool CellsAtEdges = true;
        /// <summary>
        /// Assumes T holds whole triangles; a leftover one or two indices are ignored.
        /// </summary>
        public int TriangleCount { get { return T.Length / 3; } }
    }

    public sealed class LatticeStats
    {
        public int Vertices, Triangles, Inner;
        public double EdgeP5Mm, EdgeP95Mm, EdgeMeanMm;
        /// <summary>
        /// Ratio of 95th to 5th percentile edge length; 0 when the 5th percentile is not positive,
        /// so it cannot divide by zero.
        /// </summary>
        public double EdgeSpread { get { return EdgeP5Mm > 0 ? EdgeP95Mm / EdgeP5Mm : 0; } }
        public SortedDictionary<int, int> Valence = new SortedDictionary<int, int>();
        public double SixShare;
        public double MinAngleDeg, AngleP5Deg;
        public int Euler;
    }

    public sealed class LatticeCell
    {
        public Vec3[] Corners;
        public int Sides;
        public int Index;
        public Vec3 Centre;
        public Vec3 Normal;
        public bool[] SideOnEdge;
        public bool Flat;
        /// <summary>
        /// A cell with zero sides, or with any side on the edge, is taken to be at the edge.
        /// </summary>
        public bool AtEdge { get { return Sides == 0 || (SideOnEdge != null && System.Array.IndexOf(SideOnEdge, true) >= 0); } }
    }
}
