/*
 * Holds the lattice, layout, warp, crease and mapping settings with their defaults (Hex, 6 mm
 * cells, Flatten). The Lattice value feeds Kind, IsLattice and Cell, and Mode feeds OnModel, which
 * hides or shows most rows through the ShowWhen names.
 */
using System.Collections.Generic;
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
    /// <summary>Lattice, warp, mapping and placement of the feature's parameters.</summary>
    public partial class GeoSettings
    {
        /// <summary>
        /// Hex by default, so returning to Tiles before any lattice has been stored gives hexagons;
        /// the Kind setter reads and writes it.
        /// </summary>
        [Browsable(false)] public GeoLatticeType LastLattice { get; set; } = GeoLatticeType.Hex;
        /// <summary>
        /// Sketch here means Creases (see Kind); RefreshProperties.All makes the grid requery every
        /// row, as many depend on the lattice.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Lattice")]
        [Description("Square, Hex (hexagons), Triangle, Diamond (squares turned by 45°), Voronoi (organic cells; see Randomness), Strips (parallel lines, creases only along them; with Warp: waves). " +
            "Around a centre (the Offset, drag it in the canvas): Rings (cells of one size, ring after ring), Spiral (log-polar: the same count on every ring, cells growing outward; Twist for spiral arms), Sunflower (golden-angle cells, like a sunflower head).")]
        [GeoModes(GeoKind.Tiles)]
        [RefreshProperties(RefreshProperties.All)]
        [ShowWhen(nameof(NotOnModel))]
        public GeoLatticeType Lattice { get; set; } = GeoLatticeType.Hex;
        /// <summary>Shown only with Mapping = On model: triangles, or hexagons.</summary>
        [Category(LatticeCat)]
        [DisplayName("Cell")]
        [Description("Mapping = On model: triangles, or hexagons (around the lattice's points; a few have five or seven sides).")]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(OnModel))]
        public GeoModelCell ModelCell { get; set; } = GeoModelCell.Hexagon;
        /// <summary>Shown only with Mapping = On model and Layout = Geodesic: the frequency box — by cell size the frequency is chosen so the cells come out about that size.</summary>
        [Category(LatticeCat)]
        [DisplayName("Frequency")]
        [Description("Geodesic: n of nV — each face of the icosahedron split into n × n triangles (20 n² triangles, 10 n² + 2 hexagons of which 12 five-sided).")]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(UsesFrequency))]
        public int Frequency { get; set; } = 6;
        /// <summary>
        /// Saved text that starts empty rather than null.
        /// </summary>
        [Browsable(false)] public string ModelLattice { get; set; } = "";
        [Browsable(false)] public string ModelLatticeKey { get; set; } = "";
        /// <summary>
        /// On by default for rings and spirals.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Fit to outline")]
        [Description("Rings: the ring spacing adjusted so a ring lands on the faces' edge (its median distance from the centre — exact for a round outline around the centre). " +
            "Spiral: the cell size is met there.")]
        [ShowWhen(nameof(IsRingLattice))]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel))]
        public bool RingFit { get; set; } = true;
        /// <summary>
        /// 1 allows any count; 6 allows only multiples of six per ring, such as 6, 12 or 18.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Symmetry")]
        [Description("Rings / Spiral: the cells on every ring a multiple of this (6 = six-fold, 12 = twelve-fold; 1 = any count).")]
        [ShowWhen(nameof(IsRingLattice))]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel))]
        public int RingSymmetry { get; set; } = 1;
        /// <summary>Voronoi: how far the seeds will land from the regular hexagonal grid (0 = regular, 1 = fully random/organic).</summary>
        [Category(LatticeCat)]
        [DisplayName("Randomness")]
        [Description("Voronoi only: how far the cell seeds move from a regular hex grid (0 = regular hexagons, 1 = fully organic).")]
        [ShowWhen(nameof(Lattice), GeoLatticeType.Voronoi)]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel))]
        public double Randomness { get; set; } = 0.7;
        /// <summary>Voronoi: the seed of the random layout (another seed gives another random scene; the same always gives the same cells).</summary>
        [Category(LatticeCat)]
        [DisplayName("Seed")]
        [Description("Voronoi only: another number gives another random layout (the same number always gives the same cells).")]
        [ShowWhen(nameof(Lattice), GeoLatticeType.Voronoi)]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel))]
        public int Seed { get; set; } = 1;
        /// <summary>Size of the lattice cells in mm (square: edge · hexagon: distance between neighbouring centres · triangle: edge . Voronoi: mean distance between neighbouring cell seeds).</summary>
        [Category(LatticeCat)]
        [DisplayName("Cell size (mm)")]
        [Description("Square / Diamond: edge length (Diamond: its diagonal). Hex: distance between neighbouring cell centres. Triangle: edge length. Voronoi: the mean distance between neighbouring cell seeds. " +
            "On model: the triangles' edge length = the distance between neighbouring hexagon centres.")]
        [ShowWhen(nameof(UsesCellSize))]
        [GeoModes(GeoKind.Tiles, GeoKind.CustomTile)]
        public double CellSize { get; set; } = 6.0;
        /// <summary>
        /// SampleSpacing uses max(1, Stretch), so a value under 1 does not shrink the spacing,
        /// while 2 doubles it: 6 mm cells with 5 samples give 1.5 mm instead of 0.75 mm.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Stretch")]
        [Description("Scales the lattice along its Y direction: 1 = regular, 2 = cells twice as tall (e.g. elongated hexagons or rhombi).")]
        [ShowWhen(nameof(UsesFlatLattice))]
        [GeoModes(GeoKind.Tiles, GeoKind.CustomTile)]
        public double Stretch { get; set; } = 1.0;
        /// <summary>
        /// 30 mm by default; read only while Warped is true; ApplyPreset copies it.
        /// </summary>
        [Browsable(false)]
        [Category(WarpCat)]
        [DisplayName("Wavelength (mm)")]
        [Description("Length of one wave along the wave direction (fitted so a whole number goes around a closed surface). Keep it above about 6 × Amplitude, or the cells fold.")]
        [ShowWhen(nameof(Warped))]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel))]
        public double WarpWavelength { get; set; } = 30;
        /// <summary>
        /// Follows looks for an enabled edge here with nonzero influence and at least one point.
        /// </summary>
        [Browsable(false)] public List<FollowEdge> FollowEdges { get; set; } = new List<FollowEdge>();
        /// <summary>
        /// On by default; shown only while Follows is true.
        /// </summary>
        [Browsable(false)]
        [Category(LatticeCat)]
        [DisplayName("Snap to whole rows")]
        [Description("Follow edges: each chosen side lies on a whole lattice line, so the cells along it are whole (not cut).")]
        [ShowWhen(nameof(Follows))]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel))]
        public bool FollowSnap { get; set; } = true;
        /// <summary>
        /// Read-only in the grid: it is set by picking a sketch, not by typing.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Sketch")]
        [ReadOnly(true)]
        [Description("Lattice = Sketch: the sketch whose curves are the creases ('Draw outline' puts the faces' outline on the Front plane; draw lines, arcs, circles, splines over it, select the sketch and click 'Use selected sketch'). " +
            "Its X / Y are the canvas X / Y, moved by Offset and turned by Rotation (drag / Ctrl + wheel in the canvas). Around a closed surface (Cylindrical) the curves repeat: what runs past the seam continues on the other side. Construction geometry is ignored.")]
        [ShowWhen(nameof(Lattice), GeoLatticeType.Sketch)]
        [GeoModes(GeoKind.Creases)]
        public string SketchName { get; set; } = "";
        /// <summary>
        /// Saved with the settings next to the sketch name.
        /// </summary>
        [Browsable(false)] public List<ShapeCurve> SketchCurves { get; set; } = new List<ShapeCurve>();
        /// <summary>
        /// ToXml asks for version 13 as soon as any source is a helix.
        /// </summary>
        [Browsable(false)]
        public List<CreaseSource> CreaseSources { get; set; } = new List<CreaseSource>();
        /// <summary>
        /// RimFadeWidth uses twice this width, at least 1 mm: 3 mm gives a 6 mm rim.
        /// </summary>
        [Category(TileCat)]
        [DisplayName("Crease width (mm)")]
        [Description("Over this distance from a curve the surface goes from the crease height to Height (the profile's shape). Linear and Round make a sharp crease on the curve; Hollow and Smooth start flat (a soft groove).")]
        [ShowWhen(nameof(Lattice), GeoLatticeType.Sketch)]
        [GeoModes(GeoKind.Creases)]
        public double CreaseWidth { get; set; } = 3;
        /// <summary>
        /// Flatten by default; OnModel, NotOnModel and most ShowWhen conditions depend on it, so
        /// RefreshProperties.All makes every row update.
        /// </summary>
        [Category(MappingCat)]
        [DisplayName("Mapping")]
        [Description("UV: follows the faces' own parameters (one face, or faces that continue each other: a wall of lines and arcs, a fillet chain). Flatten: the faces are unfolded with minimal stretch; the lattice runs continuously across several faces. Projection: laid on a plane and projected. Cylindrical: unrolled around the faces' axis (vases, bottles), seamless all the way around, with the same number of cells around at every height. On model: no mapping — the lattice is built on the faces themselves (any shape: spheres, blobs, handles; no seam, pole or stretch; see Layout).")]
        [AlsoValues("OnModel")]
        [RefreshProperties(RefreshProperties.All)]
        public MappingMode Mode { get; set; } = MappingMode.Flatten;
        /// <summary>
        /// Read-only: it is filled by picking a plane.
        /// </summary>
        [Category(MappingCat)]
        [DisplayName("Plane")]
        [ReadOnly(true)]
        [Description("The plane whose normal is the projection direction (pick it in the box below). A reference plane is read again at every rebuild; a planar face's direction is stored as it was when picked.")]
        [ShowWhen(nameof(Mode), MappingMode.Projection)]
        [ShowWhen(nameof(Direction), ProjectionDirection.CustomPlane)]
        public string PlaneName { get; set; } = "";
        /// <summary>
        /// Saved text that starts empty rather than null.
        /// </summary>
        [Browsable(false)] public string FaceSignature { get; set; } = "";
    }
}
