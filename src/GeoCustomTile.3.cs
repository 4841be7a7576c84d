/*
 * Holds a custom tile's geometry as XML-serializable data. A tile lists faces, and each face
 * stores an Nu-by-Nv grid of 3D points in one flat array, plus loops of edges. Each edge stores
 * its points as flat x,y,z triples. Count and Report are marked XmlIgnore, so serialization skips
 * them.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    public class TileEdge
    {
        public double[] Points { get; set; }
        /// <summary>
        /// Three doubles per point, so six doubles give Count 2.
        /// </summary>
        [XmlIgnore] public int Count => Points.Length / 3;
        /// <summary>
        /// Point i reads indexes 3i through 3i+2.
        /// </summary>
        public Vec3 this[int i] => new Vec3(Points[3 * i], Points[3 * i + 1], Points[3 * i + 2]);
        public int Side { get; set; } = -1;
    }

    public class TileLoop
    {
        public List<TileEdge> Edges { get; set; } = new List<TileEdge>();
    }

    public class TileFace
    {
        public int Nu { get; set; }
        public int Nv { get; set; }
        /// <summary>Grid points, row-major (i varies fastest).</summary>
        public double[] Grid { get; set; }
        public bool Floor { get; set; }
        public Vec3 At(int i, int j)
        {
            // For Nu=4, i=1, j=2, k=3*(2*4+1)=27.
            int k = 3 * (j * Nu + i);
            return new Vec3(Grid[k], Grid[k + 1], Grid[k + 2]);
        }
        public List<TileLoop> Loops { get; set; } = new List<TileLoop>();
    }

    public class CustomTile
    {
        public GeoLatticeType Lattice { get; set; }
        public double CellSize { get; set; }
        public double Peak { get; set; }
        public bool Solid { get; set; }
        [XmlIgnore] public string Report { get; set; }
        public string Name { get; set; } = "";
        public List<TileFace> Faces { get; set; } = new List<TileFace>();
    }
}
