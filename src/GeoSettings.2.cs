/*
 * Holds every setting of the Geometric Surface feature: the mode, the lattice, the tile shape,
 * warp, mapping, pull direction, edges, output and quality. Its saved properties go through one
 * shared XmlSerializer: ToXml stamps the current version, and FromXml checks the version and then
 * repairs older data. Many hidden, unsaved flags are worked out from the saved values, and the
 * ShowWhen attributes name these flags, so changing one saved value can change several other rows
 * of the page. Kind is not stored itself; it is read from and written into Lattice and Profile,
 * remembering the last tile lattice and profile. The IPageChoices members narrow and rename the
 * choices of AtBorder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>Page choices of the Geometric Surface feature: which values to offer, and
    /// short names for some of them.</summary>
    public interface IPageChoices
    {
        /// <summary>false hides a value from the picking boxes.</summary>
        bool Offered(string property, object value);
        /// <summary>A shorter name for a value on this page.</summary>
        string ChoiceText(string property, object value);
    }

    /// <summary>
    /// Property descriptors for the page come from ShowWhenProvider, which receives the ShowWhen,
    /// GeoModes and related attributes placed on the members below.
    /// </summary>
    [TypeDescriptionProvider(typeof(ShowWhenProvider))]
    public class GeoSettings : IProjectionSettings, IPageChoices
    {
        /// <summary>
        /// The numeric prefixes make the categories sort in this order by plain string comparison:
        /// "0 Mode" first, "8 Quality" last.
        /// </summary>
        public const string ModeCat = "0 Mode";
        public const string MappingCat = "1 Mapping";
        public const string LatticeCat = "2 Layout";
        public const string WarpCat = "3 Warp";
        public const string TileCat = "4 Shape";
        public const string PlacementCat = "5 Placement";
        public const string EdgesCat = "6 Edges";
        public const string OutputCat = "7 Output";
        public const string QualityCat = "8 Quality";
        private const double FadeSpacings = 5d;
        /// <summary>
        /// Backing field of AtBorder; its setter maps ClipCells to Trim before storing, so this
        /// field never holds ClipCells.
        /// </summary>
        private GeoBorder _atBorder;
        /// <summary>
        /// Sorted as a string, "75 Pull direction" falls after "7 Output" and before "8 Quality",
        /// so the pull group sits between those two without renumbering them.
        /// </summary>
        public const string PullCat = "75 Pull direction";
        /// <summary>2: version added (0 = old file); older sketch lattices drop their
        /// Offset X/Y and Rotation when read.</summary>
        public const int CurrentVersion = 9;
        /// <summary>
        /// Kind is XmlIgnore because it has no storage of its own: the getter reads it from Lattice
        /// and Profile, and the setter rewrites those two.
        /// </summary>
        [Category(ModeCat)]
        [DisplayName("Mode")]
        [XmlIgnore]
        [Description("Tiles: a lattice of built-in tiles (pyramids, frustums, domes, pillows, formulas; hex, triangles, Voronoi, strips …). Custom tile: a tile you model in SOLIDWORKS on one cell, repeated over the faces. Creases: curves (a sketch, or generated ones) are sharp creases, every region between them one face.")]
        public GeoKind Kind
        {
            // A Sketch lattice means Creases whatever the profile; otherwise Profile = Custom
            // means CustomTile, and everything else is Tiles.
            get
            {
                if (Lattice == GeoLatticeType.Sketch) return GeoKind.Creases;
                return Profile == GeoProfile.Custom ? GeoKind.CustomTile : GeoKind.Tiles;
            }
            set
            {
                // Selecting the Mode that is already current leaves Lattice, Profile and the
                // remembered values as they are.
                if (value == Kind) return;
                // The lattice is remembered only when leaving Tiles, so the Sketch of Creases or a
                // custom tile's cell never becomes the lattice restored for Tiles.
                if (Kind == GeoKind.Tiles) LastLattice = Lattice;
                // The profile is remembered from Tiles and from Creases, which share the Profile
                // row, but never the Custom profile. Example: Tiles with Round → Creases keeps
                // Round; Creases → Tiles restores Round again.
                if (Profile != GeoProfile.Custom) LastProfile = Profile;
                if (value == GeoKind.Creases) { Lattice = GeoLatticeType.Sketch; Profile = LastProfile; return; }
                if (value == GeoKind.CustomTile)
                {
                    // The picked tile's own lattice wins. With no tile, a remembered lattice is
                    // kept only if its enum value is at most Diamond, the range that maps onto a
                    // cell shape (see Cell); any other lattice becomes Hex.
                    Lattice = CustomTile?.Lattice ?? (LastLattice <= GeoLatticeType.Diamond ? LastLattice : GeoLatticeType.Hex);
                    Profile = GeoProfile.Custom;
                    return;
                }
                // Guards remembered values that cannot belong to Tiles (both are public and
                // saved): a Sketch lattice becomes Hex, a Custom profile becomes Linear. Example:
                // Voronoi + Round, then Creases, then Tiles gives back Voronoi + Round.
                Lattice = LastLattice == GeoLatticeType.Sketch ? GeoLatticeType.Hex : LastLattice;
                Profile = LastProfile == GeoProfile.Custom ? GeoProfile.Linear : LastProfile;
            }
        }

        /// <summary>The last profile of the tiles, restored when the Mode switches back.</summary>
        [Browsable(false)] public GeoProfile LastProfile { get; set; }

        /// <summary>
        /// RefreshProperties.All makes the page requery every row, since IsGeodesic, and with it
        /// SizeBy, Frequency, Rotation and Orientation, depend on this value.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Layout")]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(OnModel), new object[] { })]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Mapping = On model: Even = cells of one size grown over the faces, any shape (where the surface bends some cells have five or seven sides); open and sharp edges are lattice lines, cells end on them. Geodesic = a subdivided icosahedron seen from the faces' centre: perfect order on a sphere (exactly 12 five-sided cells), for balls, caps and shapes like them; cells crossing an open edge are left out.")]
        public LatticeLayout ModelLayout { get; set; }
        /// <summary>
        /// Changing it flips UsesFrequency and UsesCellSize, which is why the whole page refreshes.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Size by")]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(IsGeodesic), new object[] { })]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Geodesic: the cell size (the frequency is chosen so the cells come out about that size) or the frequency itself (3V, 4V, 6V …: each face of the icosahedron split into n × n triangles).")]
        public GeoSizeBy SizeBy { get; set; }
        /// <summary>
        /// The root of most visibility flags below: On model hides the flat-lattice rows, the warp,
        /// offsets and edges.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool OnModel => Mode == MappingMode.OnModel;
        /// <summary>
        /// Three hidden switches saved with the settings; they only take effect together with
        /// Profile = FlatPanels in the flags below.
        /// </summary>
        [Browsable(false)] public bool FlatAsPlanes { get; set; }
        [Browsable(false)] public bool FlatOnConvex { get; set; }
        [Browsable(false)] public bool FlatInFlatMappings { get; set; }
        /// <summary>
        /// For a flat mapping, flat planar panels need all three conditions at once: FlatAsPlanes,
        /// FlatInFlatMappings and the FlatPanels profile.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool PlanePanelsFlat => !OnModel && FlatAsPlanes && FlatInFlatMappings && Profile == GeoProfile.FlatPanels;
        /// <summary>
        /// On model, FlatAsPlanes with the FlatPanels profile is enough; FlatInFlatMappings is not
        /// consulted here.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool PlanePanels => OnModel && FlatAsPlanes && Profile == GeoProfile.FlatPanels;
        /// <summary>
        /// Narrows PlanePanels to the hexagon cell on the model; with triangle cells this is false
        /// even when PlanePanels is true.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool FlatCells => PlanePanels && ModelCell == GeoModelCell.Hexagon;
        [Browsable(false)] [XmlIgnore]
        public bool NotOnModel => !OnModel;
        /// <summary>
        /// True only for On model with the Geodesic layout; with a flat mapping ModelLayout has no
        /// effect on this flag.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool IsGeodesic => OnModel && ModelLayout == LatticeLayout.Geodesic;
        /// <summary>
        /// Frequency rules only when geodesic and sized by frequency; in every other case the size
        /// comes from CellSize (see UsesCellSize).
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool UsesFrequency => IsGeodesic && SizeBy == GeoSizeBy.Frequency;
        /// <summary>
        /// The flat lattice rows (Stretch, warp amplitude) need a real lattice, not a Sketch, and a
        /// flat mapping.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool UsesFlatLattice => IsLattice && !OnModel;
        /// <summary>
        /// Cell size is used by every lattice mode except the sketch and a geodesic sized by
        /// frequency. Example: Geodesic + SizeBy = Frequency hides Cell size and shows Frequency.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool UsesCellSize => IsLattice && !UsesFrequency;
        /// <summary>
        /// Rotation applies to every flat mapping and, on the model, only to the geodesic layout;
        /// the Even on-model layout has no rotation.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool UsesRotation => !OnModel || IsGeodesic;

        /// <summary>
        /// Rings and Spiral share the ring rows (pattern, twist, centre, fit, symmetry).
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool IsRingLattice => Lattice == GeoLatticeType.Rings || Lattice == GeoLatticeType.Spiral;
        /// <summary>
        /// Radial lattices, the two ring kinds plus Sunflower, are built around a centre; Follows
        /// is always false for them.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool IsRadial => IsRingLattice || Lattice == GeoLatticeType.Sunflower;
        /// <summary>
        /// The ring rows carry both an IsRingLattice and a NotOnModel condition, so they are hidden
        /// on the model even if Lattice still holds Rings or Spiral.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Ring pattern")]
        [ShowWhen(nameof(IsRingLattice), new object[] { })]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Rings / Spiral: how the band between two rings is cut. Triangles (any two counts zip together), Quads (the count doubles where the cells get too wide — the wider cell then has a fifth corner), Bricks (each band shifted half a cell).")]
        public GeoRingPattern RingPattern { get; set; }

        /// <summary>
        /// Only Rings lists this row; Spiral has no fixed spacing.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Ring spacing (mm)")]
        [ShowWhen(nameof(Lattice), new object[] { GeoLatticeType.Rings })]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Rings: the distance between neighbouring rings (0 = the cell size; triangles: their height).")]
        public double RingSpacing { get; set; }
        [Category(LatticeCat)]
        [DisplayName("Twist (°)")]
        [ShowWhen(nameof(IsRingLattice), new object[] { })]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Rings / Spiral: each ring turned by this much against the one inside it — spiral arms (0 = straight spokes).")]
        public double RingTwist { get; set; }
        [Category(LatticeCat)]
        [DisplayName("Centre")]
        [ShowWhen(nameof(IsRingLattice), new object[] { })]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Rings / Spiral: inside the first ring — one cell (Cap), a fan of triangles meeting in the centre (Point), or no relief (Flat).")]
        public GeoRingCentre RingCentre { get; set; }
        /// <summary>
        /// Defaults to true, so a new Rings or Spiral lattice is fitted to the outline unless the
        /// user turns this off.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Fit to outline")]
        [ShowWhen(nameof(IsRingLattice), new object[] { })]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Rings: the ring spacing adjusted so a ring lands on the faces' edge (its median distance from the centre — exact for a round outline around the centre). Spiral: the cell size is met there.")]
        public bool RingFit { get; set; } = true;
        /// <summary>
        /// Cell is XmlIgnore: it is just another view of Lattice, so saving Lattice is enough.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Cell")]
        [XmlIgnore]
        [GeoModes(GeoKind.CustomTile)]
        [Description("The cell the tile is modelled on: taken from the tile when you pick it; 'Draw cell outline' draws this cell (at Cell size) on the Front plane to model a new tile on.")]
        public GeoCellShape Cell
        {
            // The cast depends on GeoCellShape values matching the GeoLatticeType values up to
            // Diamond; any lattice past Diamond reads as Hex. The setter casts back the other way.
            get => Lattice <= GeoLatticeType.Diamond ? (GeoCellShape)Lattice : GeoCellShape.Hex;
            set => Lattice = (GeoLatticeType)value;
        }
        /// <summary>
        /// Default 1 puts no constraint on the count per ring; 6 would round each ring's cells to a
        /// multiple of six.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Symmetry")]
        [ShowWhen(nameof(IsRingLattice), new object[] { })]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Rings / Spiral: the cells on every ring a multiple of this (6 = six-fold, 12 = twelve-fold; 1 = any count).")]
        public int RingSymmetry { get; set; } = 1;
        /// <summary>
        /// Four ShowWhen conditions name Voronoi, Cylindrical, KeepShapes and NotOnModel for this
        /// row.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Size follows radius (%)")]
        [ShowWhen(nameof(Lattice), new object[] { GeoLatticeType.Voronoi })]
        [ShowWhen(nameof(Mode), new object[] { MappingMode.Cylindrical })]
        [ShowWhen(nameof(KeepShapes), new object[] { })]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Voronoi with Keep shapes (Cylindrical): 0 = cells of one size on the faces everywhere — more of them around where the faces are wider; 100 = the cells shrink with the radius like other lattices (the same count around at every height); between = graded. The cell size is the size at mid height; Rotation and Stretch do not apply.")]
        public double SizeFollowsRadius { get; set; }
        /// <summary>
        /// Shown while UsesRotation is true: for every flat mapping and for the geodesic layout on
        /// the model.
        /// </summary>
        [Category(PlacementCat)]
        [PictureLabel(PagePicture.Angle)]
        [DisplayName("Rotation (°)")]
        [ShowWhen(nameof(UsesRotation), new object[] { })]
        [Description("Turns the whole lattice (or the crease sketch) about the origin on the face (Ctrl + wheel in the canvas). On model, Geodesic: turns the lattice about the up axis (Orientation).")]
        public double Rotation { get; set; }
        /// <summary>
        /// Offsets move the flat lattice only and are hidden on the model; FromXml zeroes them for
        /// sketch lattices from files before version 2.
        /// </summary>
        [Category(PlacementCat)]
        [DisplayName("Offset X (mm)")]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Moves the lattice (or the crease sketch) on the face (drag in the canvas).")]
        public double OffsetX { get; set; }
        [Category(PlacementCat)]
        [DisplayName("Offset Y (mm)")]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Moves the lattice (or the crease sketch) on the face (drag in the canvas).")]
        public double OffsetY { get; set; }
        /// <summary>
        /// Stored as 0 by default; the description gives 0 the meaning of four times Cell size.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Chunk length (mm)")]
        [ShowWhen(nameof(Lattice), new object[] { GeoLatticeType.Strips })]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Strips: each strip is cut into pieces of this length (one face each; the cuts are smooth seams, not creases). 0 = 4 × Cell size. Shorter follows strong waves better, longer builds faster.")]
        public double ChunkLength { get; set; }
        /// <summary>
        /// A nonzero amplitude makes Warped true, which brings up the rest of the warp rows, so the
        /// page refreshes all rows.
        /// </summary>
        [Category(WarpCat)]
        [DisplayName("Amplitude (mm)")]
        [RefreshProperties(RefreshProperties.All)]
        [ShowWhen(nameof(UsesFlatLattice), new object[] { })]
        [GeoModes(GeoKind.Tiles)]
        [Description("Bends the whole lattice with a wave: every lattice line becomes a curve and stays a sharp crease (0 = straight). The points move across the wave direction by up to this much.")]
        public double WarpAmplitude { get; set; }
        /// <summary>
        /// Default 30 mm; the description asks for more than about 6 × Amplitude, e.g. up to 5 mm
        /// amplitude for this default.
        /// </summary>
        [Category(WarpCat)]
        [DisplayName("Wavelength (mm)")]
        [ShowWhen(nameof(Warped), new object[] { })]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Length of one wave along the wave direction (fitted so a whole number goes around a closed surface). Keep it above about 6 × Amplitude, or the cells fold.")]
        public double WarpWavelength { get; set; } = 30;
        [Category(WarpCat)]
        [DisplayName("Direction (°)")]
        [ShowWhen(nameof(Warped), new object[] { })]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Direction the wave runs along, against the lattice's X: 0 = the lattice's X lines (Strips: the strip lines) become waves; 90 = its Y lines.")]
        public double WarpAngle { get; set; }
        [Category(WarpCat)]
        [DisplayName("Phase (°)")]
        [ShowWhen(nameof(Warped), new object[] { })]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Shifts the wave along its direction.")]
        public double WarpPhase { get; set; }
        /// <summary>
        /// Turning morph on shows the two End rows and can make Warped true on its own through
        /// WarpAmplitudeEnd.
        /// </summary>
        [Category(WarpCat)]
        [DisplayName("Morph across")]
        [ShowWhen(nameof(Warped), new object[] { })]
        [RefreshProperties(RefreshProperties.All)]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("The wave changes across the faces: from Amplitude / Phase on one side to End amplitude / End phase on the other (e.g. calm lines growing into waves, or waves shifting phase line by line).")]
        public bool WarpMorph { get; set; }
        /// <summary>
        /// Only counts when WarpMorph is on; with morph off a nonzero end amplitude does not make
        /// Warped true.
        /// </summary>
        [Category(WarpCat)]
        [DisplayName("End amplitude (mm)")]
        [ShowWhen(nameof(Warped), new object[] { })]
        [ShowWhen(nameof(WarpMorph), new object[] { true })]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Morph across: the amplitude on the far side.")]
        public double WarpAmplitudeEnd { get; set; }
        [Category(WarpCat)]
        [DisplayName("End phase (°)")]
        [ShowWhen(nameof(Warped), new object[] { })]
        [ShowWhen(nameof(WarpMorph), new object[] { true })]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Morph across: the phase on the far side.")]
        public double WarpPhaseEnd { get; set; }
        /// <summary>The blend reach of the Follow edges, in mm.</summary>
        [Category(LatticeCat)]
        [DisplayName("Follow reach (mm)")]
        [ShowWhen(nameof(Follows), new object[] { })]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Follow edges: how far the bending spreads from the chosen sides into the faces (0 = half the faces' size). Small: only the rows near a side bend; large: the whole pattern follows the sides.")]
        public double FollowReach { get; set; }
        /// <summary>
        /// A follow edge counts only when enabled, with nonzero influence and at least one point;
        /// radial lattices never follow, whatever the list holds.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool Follows => !IsRadial && FollowEdges.Exists(e => e.Enabled && e.Influence != 0 && e.Points().Any());
        /// <summary>
        /// Only the Sketch lattice (Creases) uses it; a nonzero value also makes RunsAcross true.
        /// </summary>
        [Category(TileCat)]
        [DisplayName("Crease height (mm)")]
        [ShowWhen(nameof(Lattice), new object[] { GeoLatticeType.Sketch })]
        [GeoModes(GeoKind.Creases)]
        [Description("The height of the curves above the faces (0 = on the faces; positive = embossed ridges, negative = debossed). The regions between them go to Height.")]
        public double CreaseOffset { get; set; }

        /// <summary>
        /// Every lattice kind except Sketch counts as a lattice for the tile rows (Top size, Open
        /// top, Apex).
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool IsLattice => Lattice != GeoLatticeType.Sketch;
        /// <summary>
        /// Example: Amplitude 0 with morph on and End amplitude 2 gives true, a wave growing from
        /// flat to 2 mm across the faces.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool Warped => WarpAmplitude != 0 || (WarpMorph && WarpAmplitudeEnd != 0);

        /// <summary>
        /// Tile scale is offered for flat mappings with cells: not on the model, not for the crease
        /// sketch and not for strips.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool ShowsTileScale => NotOnModel && Lattice != GeoLatticeType.Sketch && Lattice != GeoLatticeType.Strips;
        /// <summary>
        /// A row can show but not apply: with a solid custom tile CleanApplies is false, so
        /// ScalesTiles is false and OverrideNote reports the scale as unused.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool ScalesTiles => CleanApplies && ShowsTileScale;
        /// <summary>
        /// Percent of the cell; 0 gives a point, e.g. 50 a frustum whose top spans half the cell.
        /// </summary>
        [Category(TileCat)]
        [DisplayName("Top size (%)")]
        [ShowWhen(nameof(IsLattice), new object[] { })]
        [GeoModes(GeoKind.Tiles)]
        [Description("Size of the flat top in % of the cell: 0 = pointed (pyramid, dome), e.g. 50 = frustum / bevelled tile.")]
        public double TopSize { get; set; }
        /// <summary>
        /// Shared by Tiles and Creases; changing it can toggle the Formula row and OffersPull
        /// (FlatPanels on the model), hence the full refresh.
        /// </summary>
        [Category(TileCat)]
        [DisplayName("Profile")]
        [GeoModes(GeoKind.Tiles, GeoKind.Creases)]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Shape of the sides from the cell edge to the top: Linear (flat facets), Round (convex), Hollow (concave), Smooth (S-curve, flat at both ends), Pillow (a smooth cushion over the cell, no ridges inside), Formula (your own, see 'Formula'), Flat panels (like Linear, but every facet flat between its corners instead of following the faces: Height 0 = a faceted surface, e.g. a geodesic sphere). Creases: Linear / Round make a sharp crease on the curves, Hollow / Smooth a soft groove.")]
        public GeoProfile Profile { get; set; }
        /// <summary>Leave the top out: an opening in every cell (needs Top size &gt; 0).</summary>
        [Category(TileCat)]
        [ShowWhen(nameof(IsLattice), new object[] { })]
        [GeoModes(GeoKind.Tiles)]
        [DisplayName("Open top")]
        [Description("Leave the top out: an opening in every cell (needs Top size > 0). Thicken the surface body afterwards for a lattice.")]
        public bool OpenTop { get; set; }
        /// <summary>
        /// Percent of the cell size along the lattice X; ApexY below does the same along Y.
        /// </summary>
        [Category(TileCat)]
        [DisplayName("Apex shift X (%)")]
        [ShowWhen(nameof(IsLattice), new object[] { })]
        [GeoModes(GeoKind.Tiles)]
        [Description("Moves the apex / top inside the cell along the lattice X, in % of the cell size (skewed pyramids).")]
        public double ApexX { get; set; }
        [Category(TileCat)]
        [DisplayName("Apex shift Y (%)")]
        [ShowWhen(nameof(IsLattice), new object[] { })]
        [GeoModes(GeoKind.Tiles)]
        [Description("Moves the apex / top inside the cell along the lattice Y, in % of the cell size.")]
        public double ApexY { get; set; }

        /// <summary>How the faces lie in the editor — Up Y/Z/X (the chosen model axis points up,
        /// seen from outside) or Longest horizontal.</summary>
        [Category(MappingCat)]
        [DisplayName("Orientation")]
        [ShowWhen(nameof(UsesOrientation), new object[] { })]
        [Description("How the faces lie in the editor: UpY / UpZ / UpX = that model axis points up (the faces seen from outside), LongestHorizontal = the longest extent runs left–right, FaceU = as the face's own U direction runs (how files made before this option are shown). Not for Cylindrical: around an axis the faces stand upright already. On model, Geodesic: the axis a five-sided cell sits on (UpY / UpZ / UpX; the others: Y).")]
        public MappingOrientation Orientation { get; set; }
        /// <summary>
        /// Cylindrical never shows Orientation; on the model it only matters for the geodesic
        /// layout.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool UsesOrientation => Mode != MappingMode.Cylindrical
            && (!OnModel || IsGeodesic);
        /// <summary>
        /// UpZ and UpX map to their axes; every other orientation, LongestHorizontal and FaceU
        /// included, gives the Y axis.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public Vec3 ModelUp => Orientation == MappingOrientation.UpZ ? Vec3.UnitZ
            : Orientation == MappingOrientation.UpX ? Vec3.UnitX : Vec3.UnitY;
        /// <summary>Flips the layout left–right on the faces.</summary>
        [Category(MappingCat)]
        [DisplayName("Mirror")]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Flips the layout left–right on the faces. Use it when text or shapes come out mirrored (on a surface body the side counted as outside is the face's own normal, which can point inward) or to read them from the other side, e.g. inside a cup.")]
        public bool Mirror { get; set; }
        /// <summary>Cylindrical only: along the section instead of by angle.</summary>
        [Category(MappingCat)]
        [DisplayName("Even spacing around")]
        [ShowWhen(nameof(Mode), new object[] { MappingMode.Cylindrical })]
        [Description("Cylindrical only: spaced evenly along the section at every height — for oval or flattened bottles. Off: by the angle around the axis, so shapes come out squeezed where the wall is near the axis and stretched where it is far. The count around stays the same at every height either way.")]
        public bool EvenAround { get; set; }
        /// <summary>Cylindrical only: keep one cell size instead of squeezing by the wall's
        /// local width and stretching by its slope.</summary>
        [Category(MappingCat)]
        [DisplayName("Keep shapes")]
        [ShowWhen(nameof(Mode), new object[] { MappingMode.Cylindrical })]
        [Description("Cylindrical only: tiles keep their proportions at every height. Off: a narrower part (a vase's neck) squeezes the cells sideways and a sloping wall stretches them along it. On: both directions are scaled alike, so the cells only get smaller where the faces get narrower (the rows closer too). True size at mid height; the count around stays the same — except Voronoi, whose cells can keep one size (Size follows radius).")]
        public bool KeepShapes { get; set; }
        /// <summary>The viewing direction for Projection mode.</summary>
        [Category(MappingCat)]
        [DisplayName("Projection direction")]
        [ShowWhen(nameof(Mode), new object[] { MappingMode.Projection })]
        [Description("Projection only: the direction the faces are seen from (the pattern lies on a plane across it). FaceNormal = the faces' normal at their centre; ModelX / Y / Z = along that axis, seen from its + side; Custom plane = along the normal of a reference plane or planar face picked in the box below.")]
        public ProjectionDirection Direction { get; set; }
        /// <summary>Projection: seen from the other side (the faces on the far side are hit first).</summary>
        [Category(MappingCat)]
        [DisplayName("Reverse direction")]
        [AsReverseButton]
        [ShowWhen(nameof(Mode), new object[] { MappingMode.Projection })]
        [ShowWhen(nameof(Direction), new object[] { ProjectionDirection.ModelX, ProjectionDirection.ModelY, ProjectionDirection.ModelZ, ProjectionDirection.CustomPlane })]
        [Description("Projection: seen from the other side (the faces on the far side are hit first).")]
        public bool ReverseDirection { get; set; }
        /// <summary>The normal of the picked projection plane.</summary>
        [Browsable(false)] public double PlaneNormalX { get; set; }
        /// <summary>
        /// The three components are stored as plain numbers so the XML keeps the direction of a
        /// picked planar face.
        /// </summary>
        [Browsable(false)] public double PlaneNormalY { get; set; }
        [Browsable(false)] public double PlaneNormalZ { get; set; }

        /// <summary>
        /// Read-only on the page: the name is set by picking a plane, not by typing.
        /// </summary>
        [Category(MappingCat)]
        [DisplayName("Plane")]
        [ShowWhen(nameof(Mode), new object[] { MappingMode.Projection })]
        [ShowWhen(nameof(Direction), new object[] { ProjectionDirection.CustomPlane })]
        [ReadOnly(true)]
        [Description("The plane whose normal is the projection direction (pick it in the box below). A reference plane is read again at every rebuild; a planar face's direction is stored as it was when picked.")]
        public string PlaneName { get; set; } = "";

        /// <summary>
        /// HideValues removes Area from this row's choices; the default is the Smooth S-curve.
        /// </summary>
        [Category(EdgesCat)]
        [DisplayName("Fade curve")]
        [ShowWhen(nameof(ShowsEdgeFade), new object[] { })]
        [HideValues(new string[] { nameof(FalloffCurve.Area) })]
        [Description("Shape of the edge fade: Linear, Smooth (S-curve), Ease in, Ease out.")]
        public FalloffCurve FadeCurve { get; set; } = FalloffCurve.Smooth;

        /// <summary>Pull directions.</summary>
        [Browsable(false)]
        public List<PullDirection> Pulls { get; set; } = new List<PullDirection>();

        /// <summary>
        /// The group toggle for pull directions; it only matters while OffersPull is true, and
        /// PullOn combines the two.
        /// </summary>
        [Category(PullCat)]
        [GroupToggle]
        [DisplayName("Along a pull direction")]
        [GeoModes(GeoKind.Tiles, GeoKind.Creases, GeoKind.CustomTile)]
        [ShowWhen(nameof(OffersPull), new object[] { })]
        [RefreshProperties(RefreshProperties.All)]
        [Description("For moulded parts: every cell must leave the mould. Pick one or more reference planes below — a plane's normal is a pull direction, both ways (the two mould halves); each cell takes the first plane its face looks along within 45°, else the one it looks along most. A cell too steep for its face's angle to the pull is lowered as a whole (its creases stay sharp) or left flat; what runs on across the cells — layers, strips, crease regions — is lowered smoothly and fades out (over the Edge fade, at least 1 mm) at a parting line and where two directions meet. The result is checked: the status says the least draft found, red marks show where it is short. Not with solid tiles (bodies beside the part) or Flat panels on the model.")]
        public bool UsePull { get; set; }
        /// <summary>
        /// Degrees; the default 1° lies in the usual moulding range the description gives.
        /// </summary>
        [Category(PullCat)]
        [DisplayName("Draft angle (°)")]
        [GeoModes(GeoKind.Tiles, GeoKind.Creases, GeoKind.CustomTile)]
        [ShowWhen(nameof(PullOn), new object[] { })]
        [Description("The least angle every facet keeps against its cell's pull direction (where the face itself has that much). 0 = no undercut; 1 – 3° is usual for moulded parts.")]
        public double DraftAngle { get; set; } = 1;
        [Category(PullCat)]
        [DisplayName("Not demouldable")]
        [GeoModes(GeoKind.Tiles, GeoKind.Creases, GeoKind.CustomTile)]
        [ShowWhen(nameof(PullOn), new object[] { })]
        [Description("A cell that at its full height would not leave the mould. Lower to fit: the cell lowered just as far as the draft needs. Fade out: the cell left flat (full height or none). Build anyway: built as set; the check marks what is short.")]
        public UnfitRelief Unfit { get; set; }

        /// <summary>Along the surface normal, or along each cell's pull direction.</summary>
        [Category(PullCat)]
        [DisplayName("Raise along")]
        [ShowWhen(nameof(ShowsRaise), new object[] { })]
        [GeoModes(GeoKind.Tiles, GeoKind.CustomTile)]
        [Description("Surface normal: the tiles keep their shape and are lowered where the draft needs it. Pull direction: each cell is raised along its pull (its apex leans that way) — it never undercuts, but keeps less of its height on steep walls.")]
        public ReliefRaise Raise { get; set; }
        /// <summary>
        /// The Lower row needs pull on, a flat mapping, a mode other than Build anyway, and either
        /// tiles other than strips or a custom tile.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool ShowsPullLower => PullOn && !OnModel && Unfit != UnfitRelief.BuildAnyway
            && ((Kind == GeoKind.Tiles && Lattice != GeoLatticeType.Strips) || Kind == GeoKind.CustomTile);
        [Category(PullCat)]
        [DisplayName("Lower")]
        [ShowWhen(nameof(ShowsPullLower), new object[] { })]
        [GeoModes(GeoKind.Tiles, GeoKind.CustomTile)]
        [Description("How a tile is lowered where it would not leave the mould. Whole cell: one height for the cell — the tile keeps its shape exactly, a cell across a parting line is flat; usually the most depth. Per point: one smooth height factor over the faces, as for layers — the tile's shape bends (the side facing away gets lower) and a cell across a parting line keeps its relief on each half, faded out along the line; on regular tiles it keeps less depth overall (hex frustums on a cylinder: 50 % against 62 %). Raised along the normal.")]
        public PullLowering PullLower { get; set; }
        /// <summary>
        /// Per point lowering can only be active while its row is shown, so a saved PerPoint value
        /// is ignored once ShowsPullLower is false.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool PullPerPoint => ShowsPullLower && PullLower == PullLowering.PerPoint;
        /// <summary>
        /// Pull is never offered with solid tiles, and on the model only for Tiles whose profile is
        /// not FlatPanels. Example: On model + FlatPanels gives false, and OverrideNote then lists
        /// a set UsePull as unused.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool OffersPull => !SolidTiles &&
            (!OnModel || (Kind == GeoKind.Tiles && Profile != GeoProfile.FlatPanels));
        /// <summary>
        /// Raise along the pull is hidden with per-point lowering, which always raises along the
        /// normal.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool ShowsRaise => PullOn && !PullPerPoint && (
            (Kind == GeoKind.Tiles && Lattice != GeoLatticeType.Strips) || Kind == GeoKind.CustomTile);
        /// <summary>
        /// The single check for whether pull directions take part in the build: offered and
        /// switched on.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool PullOn => OffersPull && UsePull;
        /// <summary>Area of one cell as a multiple of the square of its size parameter
        /// (per cell kind).</summary>
        public double CellAreaPerSize2()
        {
            // Returns the factor k with cell area = k × CellSize². Example: Hex with CellSize 6
            // gives 0.866 × 36 ≈ 31.2 mm²; Triangle 0.433 × 36 ≈ 15.6 mm²; Diamond 0.5 × 36 = 18
            // mm².
            switch (Lattice)
            {
                case GeoLatticeType.Square: return 1.0;
                case GeoLatticeType.Hex: return Math.Sqrt(3.0) / 2; // CellSize = hex pitch
                case GeoLatticeType.Voronoi: return Math.Sqrt(3.0) / 2; // ≈ mean seed spacing²
                case GeoLatticeType.Triangle: return Math.Sqrt(3.0) / 4; // CellSize = triangle edge
                case GeoLatticeType.Diamond: return 0.5; // CellSize = diagonal
                // The sketch has no cells, so 0 is returned rather than an area.
                case GeoLatticeType.Sketch: return 0; // creases are curves, no cell area
                // Strips, the ring kinds, Sunflower and any other lattice fall back to the square
                // factor.
                default: return 1.0;
            }
        }

        /// <summary>
        /// Reads and writes PreviewChoice.Mode rather than a member of these settings; being
        /// XmlIgnore, the value is not saved with the feature.
        /// </summary>
        [DisplayName("Preview")]
        [XmlIgnore]
        [Description("Fast: a light mesh on the model right after each change (the feature's own points, without its surfaces). Full: the real result after each change (waits until you stop; Esc cancels). None: nothing until OK. 'Full preview now' builds the real result once — it shows what the mesh cannot (gaps, a solid that does not close), and OK then takes that build.")]
        public PreviewMode Preview
        {
            get => PreviewChoice.Mode;
            set => PreviewChoice.Mode = value;
        }

        /// <summary>
        /// Read-only and XmlIgnore: the text is shown only, taken from CustomTile.
        /// </summary>
        [Category(TileCat)]
        [DisplayName("Custom tile")]
        [ReadOnly(true)]
        [Description("The tile picked in the box above (a copy; pick it again after editing it). Model it as surfaces on the outline from 'Draw cell outline' (Front plane), height along Z, at the same height all along the outline; the cell, its size and position are taken from the tile. Any faces: n-sided, curved edges, holes. Height scales its peak.")]
        [XmlIgnore]
        [GeoModes(GeoKind.CustomTile)]
        public string CustomTileName
        {
            // An empty name when no tile is picked; the setter discards any value given.
            get => CustomTile?.Name ?? "";
            set { }
        }
        /// <summary>
        /// The description says a Solid output fills regardless; BuildsFloor below combines this
        /// with IntoPart.
        /// </summary>
        [Category(TileCat)]
        [DisplayName("Fill around open tiles")]
        [GeoModes(GeoKind.CustomTile)]
        [Description("An open tile (it does not fill its cell, its border at height 0): off = only the tiles, each its own patch on the faces; on = the rest of each cell too (the faces' own surface), so the result is one closed surface. Output = Solid always fills it (the relief closes into the part).")]
        public bool FillOpenTiles { get; set; }
        /// <summary>
        /// True when the user asks for the fill or the relief goes into the part.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool BuildsFloor => FillOpenTiles || IntoPart;
        /// <summary>
        /// Saved with the settings as a whole object; Kind, Cell and SolidTiles read it.
        /// </summary>
        [Browsable(false)]
        public CustomTile CustomTile { get; set; }

        /// <summary>
        /// Round-trips through XML, so the copy has only saved values and the FromXml repairs.
        /// ToXml also moves old Layers into Modifiers and stamps Version on this source object.
        /// </summary>
        public GeoSettings Clone() => FromXml(ToXml());

        /// <summary>Replaces all values (except name) with those of a preset.</summary>
        public void ApplyPreset(GeoSettings p)
        {
            // Mapping is changed only for an on-model preset; a flat preset keeps the current
            // Mode, even if that is On model.
            if (p.OnModel)
            {
                Mode = MappingMode.OnModel;
                ModelLayout = p.ModelLayout;
                ModelCell = p.ModelCell;
                SizeBy = p.SizeBy;
                Frequency = p.Frequency;
            }
            // Copies the lattice, tile and warp values; placement, mapping direction, edges, pull,
            // output, quality, modifiers and keep-outs keep their current values.
            Lattice = p.Lattice;
            CellSize = p.CellSize;
            Stretch = p.Stretch;
            Randomness = p.Randomness;
            ChunkLength = p.ChunkLength;
            WarpAmplitude = p.WarpAmplitude;
            WarpWavelength = p.WarpWavelength;
            WarpAngle = p.WarpAngle;
            WarpPhase = p.WarpPhase;
            WarpMorph = p.WarpMorph;
            WarpAmplitudeEnd = p.WarpAmplitudeEnd;
            WarpPhaseEnd = p.WarpPhaseEnd;
            Height = p.Height;
            TopSize = p.TopSize;
            Profile = p.Profile;
            OpenTop = p.OpenTop;
            ApexX = p.ApexX;
            ApexY = p.ApexY;
            // The formula and the custom tile come across only when the preset uses them, so a
            // preset without a tile leaves the current CustomTile set.
            if (p.Profile == GeoProfile.Expression) Expression = p.Expression;
            if (p.Profile == GeoProfile.Custom && p.CustomTile != null) CustomTile = p.CustomTile;
        }

        /// <summary>The last lattice of the tiles, restored when the Mode switches back.</summary>
        [Browsable(false)] public GeoLatticeType LastLattice { get; set; } = GeoLatticeType.Hex;
        /// <summary>
        /// Changing the lattice shows or hides ring, Voronoi, strip and sketch rows and changes
        /// Kind, hence the full refresh.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Lattice")]
        [GeoModes(GeoKind.Tiles)]
        [RefreshProperties(RefreshProperties.All)]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Square, Hex (hexagons), Triangle, Diamond (squares turned by 45°), Voronoi (organic cells; see Randomness), Strips (parallel lines, creases only along them; with Warp: waves). Around a centre (the Offset, drag it in the canvas): Rings (cells of one size, ring after ring), Spiral (log-polar: the same count on every ring, cells growing outward; Twist for spiral arms), Sunflower (golden-angle cells, like a sunflower head).")]
        public GeoLatticeType Lattice { get; set; } = GeoLatticeType.Hex;
        /// <summary>
        /// Hexagon is the default; with PlanePanels it also makes FlatCells true.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Cell")]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(OnModel), new object[] { })]
        [Description("Mapping = On model: triangles, or hexagons (around the lattice's points; a few have five or seven sides).")]
        public GeoModelCell ModelCell { get; set; } = GeoModelCell.Hexagon;
        /// <summary>
        /// Default 6V: 20 × 36 = 720 triangles and 10 × 36 + 2 = 362 cells. For 3V the same
        /// formulas give 180 and 92.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Frequency")]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(UsesFrequency), new object[] { })]
        [Description("Geodesic: n of nV — each face of the icosahedron split into n × n triangles (20 n² triangles, 10 n² + 2 hexagons of which 12 five-sided).")]
        public int Frequency { get; set; } = 6;
        [Browsable(false)]
        public string ModelLattice { get; set; } = "";
        [Browsable(false)]
        public string ModelLatticeKey { get; set; } = "";
        /// <summary>
        /// Default 0.7, between regular (0) and fully organic (1).
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Randomness")]
        [ShowWhen(nameof(Lattice), new object[] { GeoLatticeType.Voronoi })]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Voronoi only: how far the cell seeds move from a regular hex grid (0 = regular hexagons, 1 = fully organic).")]
        public double Randomness { get; set; } = 0.7;
        /// <summary>
        /// Default 1; the same seed gives the same Voronoi cells on every build.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Seed")]
        [ShowWhen(nameof(Lattice), new object[] { GeoLatticeType.Voronoi })]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Voronoi only: another number gives another random layout (the same number always gives the same cells).")]
        public int Seed { get; set; } = 1;
        /// <summary>
        /// Default 6 mm; also feeds SampleSpacing and, for strips, RimFadeWidth.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Cell size (mm)")]
        [ShowWhen(nameof(UsesCellSize), new object[] { })]
        [GeoModes(GeoKind.Tiles, GeoKind.CustomTile)]
        [Description("Square / Diamond: edge length (Diamond: its diagonal). Hex: distance between neighbouring cell centres. Triangle: edge length. Voronoi: the mean distance between neighbouring cell seeds. On model: the triangles' edge length = the distance between neighbouring hexagon centres.")]
        public double CellSize { get; set; } = 6;
        /// <summary>
        /// Default 1; SampleSpacing uses Math.Max(1, Stretch), so values below 1 do not shrink the
        /// sample gap.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Stretch")]
        [ShowWhen(nameof(UsesFlatLattice), new object[] { })]
        [GeoModes(GeoKind.Tiles, GeoKind.CustomTile)]
        [Description("Scales the lattice along its Y direction: 1 = regular, 2 = cells twice as tall (e.g. elongated hexagons or rhombi).")]
        public double Stretch { get; set; } = 1;
        /// <summary>
        /// Edges the flat lattice can bend to; Follows checks them for enabled, nonzero influence
        /// and points.
        /// </summary>
        [Browsable(false)]
        public List<FollowEdge> FollowEdges { get; set; } = new List<FollowEdge>();
        /// <summary>
        /// Defaults to true, so the followed sides land on whole lattice lines.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Snap to whole rows")]
        [ShowWhen(nameof(Follows), new object[] { })]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Follow edges: each chosen side lies on a whole lattice line, so the cells along it are whole (not cut).")]
        public bool FollowSnap { get; set; } = true;

        /// <summary>Lattice = Sketch: the sketch whose curves are the creases.</summary>
        [Category(LatticeCat)]
        [DisplayName("Sketch")]
        [ShowWhen(nameof(Lattice), new object[] { GeoLatticeType.Sketch })]
        [GeoModes(GeoKind.Creases)]
        [ReadOnly(true)]
        [Description("Lattice = Sketch: the sketch whose curves are the creases ('Draw outline' puts the faces' outline on the Front plane; draw lines, arcs, circles, splines over it, select the sketch and click 'Use selected sketch'). Its X / Y are the canvas X / Y, moved by Offset and turned by Rotation (drag / Ctrl + wheel in the canvas). Around a closed surface (Cylindrical) the curves repeat: what runs past the seam continues on the other side. Construction geometry is ignored.")]
        public string SketchName { get; set; } = "";
        /// <summary>The curves read from the sketch.</summary>
        [Browsable(false)]
        public List<ShapeCurve> SketchCurves { get; set; } = new List<ShapeCurve>();
        /// <summary>
        /// A saved list of crease sources, kept next to the sketch curves.
        /// </summary>
        [Browsable(false)]
        public List<CreaseSource> CreaseSources { get; set; } = new List<CreaseSource>();

        /// <summary>
        /// Default 3 mm; RimFadeWidth uses twice this (at least 1 mm in total) for sketch creases.
        /// </summary>
        [Category(TileCat)]
        [DisplayName("Crease width (mm)")]
        [ShowWhen(nameof(Lattice), new object[] { GeoLatticeType.Sketch })]
        [GeoModes(GeoKind.Creases)]
        [Description("Over this distance from a curve the surface goes from the crease height to Height (the profile's shape). Linear and Round make a sharp crease on the curve; Hollow and Smooth start flat (a soft groove).")]
        public double CreaseWidth { get; set; } = 3.0;
        /// <summary>
        /// Default 1 mm; negative values go into the face.
        /// </summary>
        [Category(TileCat)]
        [PictureLabel(PagePicture.Distance)]
        [DisplayName("Height (mm)")]
        [Description("Height of the top / apex above the face. Negative = into the face (dimples, pockets).")]
        public double Height { get; set; } = 1.0;
        /// <summary>
        /// Default 100 = tile fills its cell; it only applies while ScalesTiles is true.
        /// </summary>
        [Category(TileCat)]
        [DisplayName("Tile scale (%)")]
        [ShowWhen(nameof(ShowsTileScale), new object[] { })]
        [GeoModes(GeoKind.Tiles, GeoKind.CustomTile)]
        [Description("Size of each tile in its cell: 100 = the tile fills its cell. Below, the tile is smaller and the faces keep their own surface between the tiles (the bridges). A modifier with Affects = Tile scale changes it over the faces — tiles that shrink towards an edge, for example.")]
        public double TileScale { get; set; } = 100;
        [Category(TileCat)]
        [DisplayName("Scale the height too")]
        [ShowWhen(nameof(ShowsTileScale), new object[] { })]
        [GeoModes(GeoKind.Tiles, GeoKind.CustomTile)]
        [Description("On: a smaller tile is also lower, so its sides keep their slope. Off: every tile keeps its height, smaller tiles get steeper.")]
        public bool ScaleHeight { get; set; } = true;
        /// <summary>
        /// The default formula rises from 0 at the cell edge to H at the top along a smoothstep.
        /// </summary>
        [Category(TileCat)]
        [DisplayName("Formula (mm)")]
        [ShowWhen(nameof(Profile), new object[] { GeoProfile.Expression })]
        [GeoModes(GeoKind.Tiles)]
        [Description("Profile = Formula: height in mm at a point of the tile. Variables: t (0 at the cell edge … 1 at the top), d (distance to the cell edge, mm), r (distance to the apex, mm), a (angle around the apex, radians), lx, ly (position from the cell centre along the lattice X / Y, mm), x, y (position on the faces, mm), H (the tile's height after modifiers), T (top size 0…0.95), c (cell size), rank (0…1, differs per cell), cx, cy (cell centre), L (the length around a closed surface, else 0). The cell edge is always at 0, so neighbouring cells meet. Functions as for a layer formula, e.g. H*t^2, H*smoothstep(0,1,t)*(0.6+0.4*cos(3*a)), H*sin(pi*t).")]
        public string Expression { get; set; } = "H * smoothstep(0, 1, t)";

        /// <summary>
        /// AlsoValues adds OnModel to the choices; a new setting starts with Flatten.
        /// </summary>
        [Category(MappingCat)]
        [DisplayName("Mapping")]
        [AlsoValues(new string[] { nameof(MappingMode.OnModel) })]
        [RefreshProperties(RefreshProperties.All)]
        [Description("UV: follows the faces' own parameters (one face, or faces that continue each other: a wall of lines and arcs, a fillet chain). Flatten: the faces are unfolded with minimal stretch; the lattice runs continuously across several faces. Projection: laid on a plane and projected. Cylindrical: unrolled around the faces' axis (vases, bottles), seamless all the way around, with the same number of cells around at every height. On model: no mapping — the lattice is built on the faces themselves (any shape: spheres, blobs, handles; no seam, pole or stretch; see Layout).")]
        public MappingMode Mode { get; set; } = MappingMode.Flatten;
        [Browsable(false)]
        public string FaceSignature { get; set; } = "";

        /// <summary>
        /// The enum default applies for new settings; IntoPart and BuildsFloor read it.
        /// </summary>
        [Category(OutputCat)]
        [DisplayName("Output")]
        [Description("Surface body: a new surface body beside the solid (combine or thicken it yourself). Solid: the relief is sewn into the solid in place of the picked faces — whole cells, with the faces' own surface between them and the faces' edges; if it does not close, the feature shows an error that says why (the solid stays as it was). A solid custom tile always gives bodies beside the part. Fixed when the feature is inserted.")]
        public GeoOutput Output { get; set; }

        /// <summary>
        /// Raw input; FacetSamples clamps it to 3–17 for use.
        /// </summary>
        [Category(QualityCat)]
        [DisplayName("Samples per facet")]
        [Description("Points per facet and direction (3–17). Flat facets need few; round profiles and strongly curved faces more.")]
        public int Samples { get; set; } = 5;
        /// <summary>
        /// Default 30,000 facets.
        /// </summary>
        [Category(QualityCat)]
        [DisplayName("Max facets")]
        [Description("Safety cap. Each facet is one face; about 12,000 take ~40 s per rebuild.")]
        public int MaxFacets { get; set; } = 30000;

        /// <summary>Largest gap between two sample points along a cell's sides (mm).</summary>
        [Browsable(false)] [XmlIgnore]
        public double SampleSpacing => Math.Max(0.1, CellSize * Math.Max(1, Stretch) / 2.0 / Math.Max(2, Samples - 1));
        /// <summary>The custom tile is solid: its bodies stand beside the part.</summary>
        [Browsable(false)] [XmlIgnore]
        public bool SolidTiles => Profile == GeoProfile.Custom && (CustomTile?.Solid ?? false);
        /// <summary>Build the relief into the solid instead of as its own surface body
        /// (not with a solid tile).</summary>
        [Browsable(false)] [XmlIgnore]
        public bool IntoPart => Output == GeoOutput.Solid && !SolidTiles;
        /// <summary>The edge fade the output actually uses: off where the fade is not shown.</summary>
        [Browsable(false)]
        [XmlIgnore] public double EdgeFadeUsed => ShowsEdgeFade ? BorderFade : 0;
        /// <summary>
        /// Reading always gives true, and a stored false is discarded when a file is read.
        /// </summary>
        [Browsable(false)]
        public bool CleanBorder { get => true; set { } } // file compatibility
        /// <summary>
        /// The border handling applies to flat mappings only: for the crease sketch always, for
        /// tiles unless they are solid.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool CleanApplies => !OnModel && (Lattice == GeoLatticeType.Sketch || !SolidTiles);
        /// <summary>
        /// Checks the old Layers list too, because it is only moved into Modifiers by
        /// LayersToModifiers; a layer with a blank formula does not count.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool HasLayers => Modifiers.Any(m => m.Enabled && (m is LayerFormula || m.GeoEffect == GeoTarget.Layer))
            || (Layers != null && Layers.Any(l => l.Enabled && !string.IsNullOrWhiteSpace(l.Expression)));
        /// <summary>Something runs across the cells: layers, raised creases or strips.</summary>
        [Browsable(false)] [XmlIgnore]
        public bool RunsAcross => HasLayers || (Lattice == GeoLatticeType.Sketch && CreaseOffset != 0)
            || Lattice == GeoLatticeType.Strips;
        /// <summary>The fade region's outer width (mm).</summary>
        [Browsable(false)] [XmlIgnore]
        public double RimFadeWidth => Math.Max(CleanFade ? BorderFade : 0,
            Lattice == GeoLatticeType.Sketch ? 2 * Math.Max(0.5, CreaseWidth)
            : Lattice == GeoLatticeType.Strips ? Math.Max(5 * SampleSpacing, CellSize)
            : 5 * SampleSpacing);
        /// <summary>
        /// Example: Samples 20 gives 17, Samples 1 gives 3, Samples 5 stays 5.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public int FacetSamples => Math.Max(3, Math.Min(17, Samples));
        /// <summary>
        /// Fading happens only where border handling applies and the border mode is not Drop cells.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool CleanFade => CleanApplies && AtBorder != GeoBorder.DropCells;
        /// <summary>
        /// True for a relief built into the part or one that fades at its border.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool StripToEdge => CleanApplies && (IntoPart || CleanFade);
        /// <summary>
        /// The Edge fade and Fade curve rows show for flat mappings unless cells are dropped;
        /// unlike CleanFade this does not test for solid tiles.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool ShowsEdgeFade => NotOnModel
            && AtBorder != GeoBorder.DropCells;

        /// <summary>
        /// Only AtBorder is filtered: ClipCells is never offered, since the setter would store it
        /// as Trim anyway; every other property and value is offered. The cast assumes AtBorder
        /// values are GeoBorder.
        /// </summary>
        bool IPageChoices.Offered(string property, object value)
            => property != nameof(AtBorder) || (GeoBorder)value != GeoBorder.ClipCells;
        /// <summary>
        /// Trim is listed as "Fade", matching the description of At the border; null is returned
        /// for every other value.
        /// </summary>
        string IPageChoices.ChoiceText(string property, object value)
            => property == nameof(AtBorder) && (GeoBorder)value == GeoBorder.Trim ? "Fade" : null;

        /// <summary>
        /// Because XML reading also goes through this setter, a saved ClipCells comes back as Trim.
        /// </summary>
        [Category(EdgesCat)]
        [DisplayName("At the border")]
        [ShowWhen(nameof(NotOnModel), new object[] { })]
        [Description("Only whole cells are built; between them and the faces' edge the faces keep their own surface. Drop cells: the cells at their own height up to the last whole one. Fade: each cell is lowered as a whole towards the edge (over Edge fade), so its sides stay straight.")]
        public GeoBorder AtBorder { get => _atBorder; set => _atBorder = value == GeoBorder.ClipCells ? GeoBorder.Trim : value; }
        /// <summary>
        /// Default 0 = every cell at full height; EdgeFadeUsed passes it on only while its row is
        /// shown.
        /// </summary>
        [Category(EdgesCat)]
        [PictureLabel(PagePicture.Width)]
        [DisplayName("Edge fade (mm)")]
        [ShowWhen(nameof(ShowsEdgeFade), new object[] { })]
        [Description("At the border = Fade: over this distance from the faces' edges the cells get lower, each as a whole (0 = every cell at its full height). Strips taper out over it where they end.")]
        public double BorderFade { get; set; }

        /// <summary>On model with a Mode other than Tiles: sets the Mode back to Tiles, or the
        /// Mapping back to a flat one (lastFlat), and returns the explanation; null when
        /// nothing needed changing.</summary>
        public string UndoOnModelMix(GeoKind shown, MappingMode lastFlat, bool opening = false)
        {
            // Nothing to undo unless the mapping is On model with Creases or a custom tile.
            if (!OnModel || Kind == GeoKind.Tiles) return null;
            // The Mode's text is taken before anything changes; after the next branch Kind would
            // already read Tiles.
            var what = EnumText.Of(Kind);
            // While editing with Tiles on the page, the Mode is put back to Tiles and On model
            // stays. Otherwise, and always when opening a feature, the Mapping gives way instead.
            if (shown == GeoKind.Tiles && !opening)
            {
                Kind = GeoKind.Tiles;
                return $"Mode = {what} needs a flat mapping (UV, Flatten, Projection or Cylindrical).\nChoose another Mapping first: with Mapping = On model the Mode stays Tiles.";
            }
            // A remembered OnModel is no flat mapping, so it falls back to Flatten; any other
            // remembered mapping is restored.
            Mode = lastFlat == MappingMode.OnModel ? MappingMode.Flatten : lastFlat;
            return opening
                ? $"This feature had Mapping = On model with Mode = {what}, which cannot be built (On model lays out tiles only).\nThe Mapping is now {EnumText.Of(Mode)}."
                : $"Mapping = On model lays out tiles only: not with Mode = {what}.\nSwitch Mode to Tiles first. The Mapping stays {EnumText.Of(Mode)}.";
        }

        /// <summary>Settings that do nothing with the current choices, as one line; null when
        /// there are none.</summary>
        [Browsable(false)] [XmlIgnore]
        public string OverrideNote
        {
            get
            {
                // Each check adds one sentence; the getter returns null when none applies, else
                // the sentences joined with " · ".
                var ignored = new List<string>();
                if (!CleanApplies && !OnModel)
                    ignored.Add("At the border: not used with a solid tile (its bodies stand beside the part; the ones across the faces' edge are left out)");
                // Reported only when the user set something: a scale under 100 or an enabled
                // modifier on Scale.
                if (ShowsTileScale && !ScalesTiles && (TileScale < 100
                    || Modifiers.Any(m => m.Enabled && m.GeoEffect == GeoTarget.Scale)))
                    ignored.Add("Tile scale: not used with a solid tile");
                if (SolidTiles && Output == GeoOutput.Solid)
                    ignored.Add("Output: bodies beside the part (a solid tile is not sewn into it)");
                if (UsePull && !OffersPull)
                    ignored.Add("Pull direction: not used with " + (SolidTiles
                        ? "solid tiles (bodies beside the part)"
                        : "Flat panels on the model (their height is set where the lattice is laid out)"));
                // Raise along the pull is shown but not used when an enabled modifier adds a
                // layer.
                if (ShowsRaise && Raise == ReliefRaise.Pull
                    && Modifiers.Any(m => m.Enabled && (m is LayerFormula || m.GeoEffect == GeoTarget.Layer)))
                    ignored.Add("Pull direction: with layers the relief is raised along the normal (layers run " +
                        "across the cells; each cell's own pull would part them)");
                // On model, modifiers and keep-outs are listed with their counts, e.g. "2
                // modifier(s), 1 keep-out(s)", because they are placed in the flat view.
                if (OnModel)
                {
                    if (Kind != GeoKind.Tiles)
                        ignored.Add("Mapping = On model works with Mode = Tiles (custom tiles and creases need a flat mapping)");
                    int mods = Modifiers.Count(m => m.Enabled), locks;
                    locks = Locks.Count(l => l.Enabled);
                    var skipped = new List<string> { };
                    if (mods > 0) skipped.Add(mods + " modifier(s)");
                    if (locks > 0) skipped.Add(locks + " keep-out(s)");
                    if (skipped.Count > 0) ignored.Add("not used with Mapping = On model: " + string.Join(", ", skipped)
                        + " (placed in the flat view — on the model the cells lie on the part itself)");
                }
                return ignored.Count == 0 ? null : string.Join(" · ", ignored);
            }
        }

        /// <summary>Whether a modifier may drive this target with the current choices; on
        /// model nothing is offered.</summary>
        public bool Offers(GeoTarget t)
        {
            // On the model no target is offered; in a flat mapping Shape, HeightMm and Layer are
            // offered for every Mode.
            if (OnModel) return false;
            if (t == GeoTarget.Shape || t == GeoTarget.HeightMm || t == GeoTarget.Layer) return true;
            switch (Kind)
            {
                // A custom tile offers visibility, plus scale while Tile scale is shown.
                case GeoKind.CustomTile: return t == GeoTarget.Visibility || (t == GeoTarget.Scale && ShowsTileScale);
                case GeoKind.Creases: return false;
                // Tiles: Scale follows ShowsTileScale; strips offer only TopSize of the remaining
                // targets. Example: Strips with Visibility gives false, Hex with Visibility gives
                // true.
                default: return t == GeoTarget.Scale ? ShowsTileScale : Lattice != GeoLatticeType.Strips || t == GeoTarget.TopSize;
            }
        }

        /// <summary>Keep-outs: regions where no tiles are built.</summary>
        [Browsable(false)]
        public List<KeepOutZone> Locks { get; set; } = new List<KeepOutZone>();
        /// <summary>
        /// The literal "6 Edges" equals EdgesCat, so this row sits in the same group.
        /// </summary>
        [Category("6 Edges")]
        [DisplayName("Keep-out fade (mm)")]
        [ShowWhen(nameof(ShowsLockFade), new object[] { })]
        [GeoModes(GeoKind.Tiles, GeoKind.Creases)]
        [Description("Keep-outs (+ Keep-out) with At the border = Fade: over this distance from a keep-out the cells beside it get lower, each as a whole. The cells that reach into a keep-out are left out; there the faces keep their own surface.")]
        public double LockFade { get; set; } = 2.0;
        /// <summary>
        /// With a solid tile (CleanApplies false) the row shows whenever keep-outs exist; otherwise
        /// it needs a fade border and a real lattice.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool ShowsLockFade => HasLocks && (!CleanApplies || (AtBorder != GeoBorder.DropCells && Lattice != GeoLatticeType.Sketch));
        /// <summary>
        /// Disabled keep-outs do not count, so the fade row hides when all of them are off.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public bool HasLocks => Locks.Exists(l => l.Enabled);

        /// <summary>
        /// Still read from files; LayersToModifiers moves its entries into Modifiers.
        /// </summary>
        [Browsable(false)]
        public List<GeoLayer> Layers { get; set; } = new List<GeoLayer>(); // old layer list, read only (LayersToModifiers)

        /// <summary>The modifier list.</summary>
        [Browsable(false)]
        public List<Modifier> Modifiers { get; set; } = new List<Modifier>();

        /// <summary>Old layers become the head of the modifier list.</summary>
        public void LayersToModifiers()
        {
            // An empty list returns at once, so repeated calls from ToXml and FromXml change
            // nothing.
            if (Layers.Count == 0) return;
            // InsertRange at index 0 keeps the layers in their order ahead of the existing
            // modifiers, each as a LayerFormula with its name, state and formula.
            Modifiers.InsertRange(0, Layers.Select(l =>
                (Modifier)new LayerFormula { Name = l.Name, Enabled = l.Enabled, Formula = l.Expression }));
            // Clearing the list means the layers are never added twice.
            Layers.Clear();
        }

        /// <summary>
        /// Saved as an XML attribute; a file without it reads as 0, which FromXml treats as older
        /// than version 2.
        /// </summary>
        [XmlAttribute("version")]
        [Browsable(false)]
        public int Version { get; set; }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; the defaults come from the
        /// property initializers.
        /// </summary>
        public GeoSettings()
        {
        }

        public string ToXml()
        {
            // Old layers are moved into the modifier list before writing, so the XML holds them
            // only as modifiers.
            LayersToModifiers();
            // The stored version is stamped here, so every file written carries CurrentVersion.
            Version = CurrentVersion;
            using (var sw = new System.IO.StringWriter())
            {
                Serializer.Serialize(sw, this);
                return sw.ToString();
            }
        }

        public static GeoSettings FromXml(string xml)
        {
            // Checks the text against CurrentVersion and the feature's name before deserializing
            // it.
            SettingsVersion.Check(xml, CurrentVersion, "Geometric Surface");
            GeoSettings g;
            using (var sr = new System.IO.StringReader(xml))
                g = (GeoSettings)Serializer.Deserialize(sr);
            // Repair for files before version 2 that use a sketch lattice: offsets and rotation
            // are reset to 0.
            if (g.Version < 2 && g.Lattice == GeoLatticeType.Sketch) g.OffsetX = g.OffsetY = g.Rotation = 0;
            // Old layer lists in the file become modifiers right after reading.
            g.LayersToModifiers();
            return g;
        }

        /// <summary>
        /// Built once for the type and shared by ToXml and FromXml.
        /// </summary>
        private static readonly System.Xml.Serialization.XmlSerializer Serializer = new System.Xml.Serialization.XmlSerializer(typeof(GeoSettings));
    }
}
