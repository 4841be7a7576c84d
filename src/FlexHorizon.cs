/*
 * Describes a tile for XML persistence: faces keep node coordinates as flat xyz arrays in grid
 * order, bounded by loops of edges whose points are also flat triples. Accessors rebuild a new
 * Vec3 from those arrays on each read. XmlIgnore keeps the derived Count and the Report text out
 * of saved XML.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools {
    // One CustomTile edge: a polyline stored as XYZ triples.
    public class TileEdge {
        public double[] Points { get; set; }
        /// <summary>
        /// Integer division drops any trailing partial triple, so seven values give two points.
        /// </summary>
        [XmlIgnore] public int Count { get { return Points.Length / 3; } }
        public Vec3 this[int i] { get { return new Vec3(Points[3 * i], Points[3 * i + 1], Points[3 * i + 2]); } }
        public int Side { get; set; } = -1;
    }

    public class TileLoop { public List<TileEdge> Edges { get; set; } = new List<TileEdge>(); }

    // One tile face.
    //   Grid: Nu*Nv xyz node triples, index (j*Nu+i).
    public class TileFace {
        public int Nu { get; set; }
        public int Nv { get; set; }
        public double[] Grid { get; set; }
        public bool Floor { get; set; }
        /// <summary>
        /// Nodes run row by row, so Nu=4, i=1, j=2 reads Grid[27..29].
        /// </summary>
        public Vec3 At(int i, int j) { int o = 3 * (j * Nu + i); return new Vec3(Grid[o], Grid[o + 1], Grid[o + 2]); }
        public List<TileLoop> Loops { get; set; } = new List<TileLoop>();
    }

    public sealed class TileCutPart {
        public TileLoop Outer = new TileLoop(); public List<TileLoop> Holes = new List<TileLoop>();
        public List<int> CutEdges = new List<int>();
    }

    // A user-authored tile cell.
    public class CustomTile {
        public GeoLatticeType Lattice { get; set; }
        public double CellSize { get; set; }
        public double Peak { get; set; }
        public bool Solid { get; set; }
        [XmlIgnore] public string Report { get; set; }
        public string Name { get; set; } = "";
        public List<TileFace> Faces { get; set; } = new List<TileFace>();
    }
}
