/*
 * Holds the tile's height, scale and formula. Height enters several border and pull decisions
 * elsewhere (FlatAtZeroWanted, EdgeOverhangUsed, CutMargin), and tile scale is offered only where
 * ShowsTileScale allows it.
 */
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Clipper2Lib;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>Tile height, scale and formula.</summary>
    public partial class GeoSettings
    {
        /// <summary>
        /// The sign matters beyond the shape: negative heights make CutMargin stop pockets 0.25 mm
        /// inside the edge, and any height within 1e-9 of zero lets flat panels lie flat.
        /// </summary>
        [Category(TileCat)]
        [PictureLabel(PagePicture.Distance)]
        [DisplayName("Height (mm)")]
        [Description("Height of the top / apex above the face. Negative = into the face (dimples, pockets).")]
        public double Height { get; set; } = 1.0;
        /// <summary>
        /// 100 by default; it is applied only where ScalesTiles holds, and OverrideNote reports a
        /// value below 100 that is not used.
        /// </summary>
        [Category(TileCat)]
        [DisplayName("Tile scale (%)")]
        [Description("Size of each tile in its cell: 100 = the tile fills its cell. Below, the tile is smaller and the faces keep their own surface between the tiles (the bridges). " +
            "A modifier with Affects = Tile scale changes it over the faces — tiles that shrink towards an edge, for example.")]
        [ShowWhen(nameof(ShowsTileScale))]
        [GeoModes(GeoKind.Tiles, GeoKind.CustomTile)]
        public double TileScale { get; set; } = 100.0;
        /// <summary>
        /// On by default; shown with Tile scale.
        /// </summary>
        [Category(TileCat)]
        [DisplayName("Scale the height too")]
        [Description("On: a smaller tile is also lower, so its sides keep their slope. Off: every tile keeps its height, smaller tiles get steeper.")]
        [ShowWhen(nameof(ShowsTileScale))]
        [GeoModes(GeoKind.Tiles, GeoKind.CustomTile)]
        public bool ScaleHeight { get; set; } = true;
        /// <summary>
        /// Used only with Profile = Formula; ApplyPreset copies it only from a preset with that
        /// profile.
        /// </summary>
        [Category(TileCat)]
        [DisplayName("Formula (mm)")]
        [Description("Profile = Formula: height in mm at a point of the tile. Variables: t (0 at the cell edge … 1 at the top), d (distance to the cell edge, mm), r (distance to the apex, mm), a (angle around the apex, radians), lx, ly (position from the cell centre along the lattice X / Y, mm), x, y (position on the faces, mm), H (the tile's height after modifiers), T (top size 0…0.95), c (cell size), rank (0…1, differs per cell), cx, cy (cell centre), L (the length around a closed surface, else 0). " +
            "The cell edge is always at 0, so neighbouring cells meet. Functions as for a layer formula, e.g. H*t^2, H*smoothstep(0,1,t)*(0.6+0.4*cos(3*a)), H*sin(pi*t).")]
        [ShowWhen(nameof(Profile), GeoProfile.Expression)]
        [GeoModes(GeoKind.Tiles)]
        public string Expression { get; set; } = "H * smoothstep(0, 1, t)";
    }
}
