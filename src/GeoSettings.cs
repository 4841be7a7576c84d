/*
 * Holds every setting of the relief feature as properties on one partial class, and derives the
 * read-only flags that decide which grid rows show and how the border, cut and pull behave. Kind,
 * Border and EdgeFade are not saved: they read and write the stored Lattice, Profile, AtBorder and
 * BorderFade, so one choice in the grid can change several saved values. The cut decisions form a
 * chain (CleanApplies → CutApplies → CutAtEdge / CutOnEdge / CutAcrossOnEdge → CutMargin), steered
 * by static switches shared by all instances and by per-thread flags that hold state during a
 * build. OverrideNote and Offers read the same flags to say which settings are set but have no
 * effect.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
namespace AdvancedSurfaceTools
{
    /// <summary>The feature's settings: what it makes, the lattice, the mapping, the shape, the edges, the pull direction and the quality; saved as XML.</summary>
    [TypeDescriptionProvider(typeof(ShowWhenProvider))]
    public partial class GeoSettings : IProjectionSettings, IPageChoices
    {
        /// <summary>
        /// The page names start with a number so that a grid sorting its categories by name lists
        /// the pages in this order.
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
        /// <summary>
        /// Multiplier on SampleSpacing in RimFadeWidth: with a 0.75 mm spacing the rim fade is 5 ×
        /// 0.75 = 3.75 mm.
        /// </summary>
        private const double FadeSpacings = 5d;
        /// <summary>
        /// Backing field of AtBorder; the setter below never lets it hold ClipCells.
        /// </summary>
        private GeoBorder _atBorder;
        /// <summary>
        /// Least distance of a cut line from the faces' edge when the cut does not lie on the edge:
        /// CutMargin raises a smaller BorderMargin to it, e.g. 0.2 mm becomes 0.5 mm.
        /// </summary>
        public const double CutMarginMin = 0.5;
        /// <summary>
        /// ThreadStatic gives every thread its own copy, starting false, so one thread setting it
        /// leaves the others alone; while it is true on the calling thread FlatAtZero is false.
        /// </summary>
        [ThreadStatic] public static bool FlatWallsNow;
        /// <summary>
        /// Per-thread switch like FlatWallsNow: each thread sees only its own value, false until
        /// that thread sets it.
        /// </summary>
        [ThreadStatic] public static bool JunctionStepNow;
        /// <summary>
        /// The inset CutMargin returns for a cut across on the edge when Height is negative, so
        /// pockets stop 0.25 mm inside the edge; OverrideNote quotes the same number.
        /// </summary>
        public const double AcrossPocketInset = 0.25;
        /// <summary>
        /// Floor of SampleSpacing, so very small cells or many samples never make the spacing
        /// smaller than 0.1 mm.
        /// </summary>
        public const double EdgeLand = 0.1;
        /// <summary>
        /// Per-thread flag; while it is true SewOnEdgeNow is false on that thread even with
        /// SewOnEdge on.
        /// </summary>
        [ThreadStatic] public static bool SewOnEdgeFailed;
        /// <summary>
        /// Base of EdgeOverhangUsed, which grows with the height: Height 2 gives 0.3 + 0.35 × 2 =
        /// 1.0 mm.
        /// </summary>
        public const double EdgeOverhang = 0.3;
        /// <summary>
        /// With names compared as text, "7 Output" sorts before "75 Pull direction" (a space sorts
        /// before '5'), which sorts before "8 Quality", so this page falls between Output and
        /// Quality.
        /// </summary>
        public const string PullCat = "75 Pull direction";
        /// <summary>
        /// The highest version ToXml writes, and the version FromXml passes to
        /// SettingsVersion.Check.
        /// </summary>
        public const int CurrentVersion = 15;
        /// <summary>The Mode: tiles, creases or a custom tile, read from the lattice and the profile.</summary>
        [Category(ModeCat)]
        [DisplayName("Mode")]
        [XmlIgnore]
        [Description("Tiles: a lattice of built-in tiles (pyramids, frustums, domes, pillows, formulas; hex, triangles, Voronoi, strips …). " +
            "Custom tile: a tile you model in SOLIDWORKS on one cell, repeated over the faces. Creases: curves (a sketch, or generated ones) are sharp creases, every region between them one face.")]
        public GeoKind Kind
        {
            // Kind is derived rather than stored: a Sketch lattice wins over the profile, so a
            // Sketch lattice with a Custom profile still reads as Creases.
            get
            {
                if (Lattice == GeoLatticeType.Sketch) return GeoKind.Creases;
                return Profile == GeoProfile.Custom ? GeoKind.CustomTile : GeoKind.Tiles;
            }
            // Before overwriting Lattice and Profile, the setter stores them in LastLattice and
            // LastProfile, so switching away and back restores the earlier lattice and tile
            // profile.
            set
            {
                // Picking the mode already set changes nothing, so selecting the same value again
                // does not reset the lattice or the profile.
                if (value == Kind) return;
                if (Kind == GeoKind.Tiles) LastLattice = Lattice;          // a crease's lattice is the sketch: do not keep it
                // A Custom profile is never stored here, so LastProfile keeps the last built-in
                // tile shape while a custom tile is in use.
                if (Profile != GeoProfile.Custom) LastProfile = Profile;
                switch (value)
                {
                    case GeoKind.Tiles:
                        // LastLattice and LastProfile are saved with the settings and can be
                        // loaded as Sketch or Custom, hence the fallbacks: Sketch becomes Hex and
                        // Custom becomes Linear.
                        Lattice = LastLattice == GeoLatticeType.Sketch ? GeoLatticeType.Hex : LastLattice;
                        Profile = LastProfile == GeoProfile.Custom ? GeoProfile.Linear : LastProfile;
                        break;
                    case GeoKind.Creases:
                        Lattice = GeoLatticeType.Sketch;           // profile stays (page 4: the crease shape, not used otherwise)
                        // Creases keep the last tile profile as their crease shape (Linear and
                        // Round give a sharp crease, Hollow and Smooth a groove).
                        Profile = LastProfile;
                        break;
                    default:                                        // CustomTile
                        // The picked tile's own lattice wins; without one, the last lattice is
                        // kept only if it is one of the values up to Diamond, which the Cell
                        // property can show as a cell shape, otherwise Hex.
                        Lattice = CustomTile?.Lattice ?? (LastLattice <= GeoLatticeType.Diamond ? LastLattice : GeoLatticeType.Hex);
                        Profile = GeoProfile.Custom;
                        break;
                }
            }
        }
        /// <summary>The Mode's last tile profile (a Custom tile is reached by picking one, not by this memory).</summary>
        [Browsable(false)] public GeoProfile LastProfile { get; set; }
        /// <summary>Page "2 Layout" → Layout: how a model-hugging layout is laid out (only with Mapping = On model).</summary>
        [Category(LatticeCat)]
        [DisplayName("Layout")]
        [Description("Mapping = On model: Even = cells of one size grown over the faces, any shape (where the surface bends some cells have five or seven sides); open and sharp edges are lattice lines, cells end on them. Geodesic = a subdivided icosahedron seen from the faces' centre: perfect order on a sphere (exactly 12 five-sided cells), for balls, caps and shapes like them; cells crossing an open edge are left out.")]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(OnModel))]
        [RefreshProperties(RefreshProperties.All)]
        public LatticeLayout ModelLayout { get; set; }
        /// <summary>Page "2 Layout" → Size by: how a geodesic layout is sized (meaningless from other layouts).</summary>
        [Category(LatticeCat)]
        [DisplayName("Size by")]
        [Description("Geodesic: the cell size (the frequency is chosen so the cells come out about that size) or the frequency itself (3V, 4V, 6V …: each face of the icosahedron split into n × n triangles).")]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(IsGeodesic))]
        [RefreshProperties(RefreshProperties.All)]
        public GeoSizeBy SizeBy { get; set; }
        /// <summary>The tiles are grown on the faces of their own surface (Mapping = On model).</summary>
        [Browsable(false)] [XmlIgnore] public bool OnModel => Mode == MappingMode.OnModel;
        /// <summary>
        /// Together with FlatInFlatMappings and a FlatPanels profile, this decides PlanePanels and
        /// PlanePanelsFlat.
        /// </summary>
        [Browsable(false)] public bool FlatAsPlanes { get; set; }
        [Browsable(false)] public bool FlatOnConvex { get; set; }
        /// <summary>
        /// Saved only when true; ToXml asks for version 11 when it is on, with On model and a
        /// profile other than FlatPanels.
        /// </summary>
        [Browsable(false)] public bool AlongSurface { get; set; }
        /// <summary>
        /// Saved only when true, so a file without it loads as false; ModifiersOnModel is then
        /// false and OverrideNote asks for the feature to be inserted anew.
        /// </summary>
        [Browsable(false)] public bool OnModelModifiers { get; set; }
        /// <summary>Left out of the file while off.</summary>
        public bool ShouldSerializeOnModelModifiers() => OnModelModifiers;
        /// <summary>
        /// Modifiers and tile scale act on the model only when both the mapping and this saved
        /// switch agree.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool ModifiersOnModel => OnModel && OnModelModifiers;
        /// <summary>
        /// Unlike ModifiersOnModel, this ignores OnModelModifiers: it reports that the settings
        /// hold something for the model (an enabled model-acting modifier, or a tile scale other
        /// than 100), whether or not the feature applies it.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool HoldsModelModifiers => OnModel && (Modifiers.Any(m => m.Enabled && m.ActsOnModel) || TileScale != 100);
        /// <summary>Left out of the file while off.</summary>
        public bool ShouldSerializeAlongSurface() => AlongSurface;
        /// <summary>
        /// Read only by PlanePanelsFlat, the flat-mapping counterpart of PlanePanels.
        /// </summary>
        [Browsable(false)] public bool FlatInFlatMappings { get; set; }
        /// <summary>
        /// The flat-mapping case of flat panels; it needs both saved switches.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool PlanePanelsFlat => !OnModel && FlatAsPlanes && FlatInFlatMappings && Profile == GeoProfile.FlatPanels;
        /// <summary>
        /// The On model case of flat panels; because of OnModel, it and PlanePanelsFlat are never
        /// true together.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool PlanePanels => OnModel && FlatAsPlanes && Profile == GeoProfile.FlatPanels;
        /// <summary>
        /// Flat panels on the model with hexagon cells; triangle cells leave it false.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool FlatCells => PlanePanels && ModelCell == GeoModelCell.Hexagon;
        /// <summary>Property grid: the rows that only the flat mappings use.</summary>
        [Browsable(false)] [XmlIgnore] public bool NotOnModel => !OnModel;
        /// <summary>
        /// Requires On model, so a Geodesic value left in ModelLayout has no effect under a flat
        /// mapping.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool IsGeodesic => OnModel && ModelLayout == LatticeLayout.Geodesic;
        /// <summary>Page "2 Layout" → Size by: the geodesic frequency box (by cell size the frequency is chosen instead).</summary>
        [Browsable(false)] [XmlIgnore] public bool UsesFrequency => IsGeodesic && SizeBy == GeoSizeBy.Frequency;
        /// <summary>
        /// Flat lattice settings such as Stretch and warp need a lattice (not Sketch) under a flat
        /// mapping.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool UsesFlatLattice => IsLattice && !OnModel;
        /// <summary>
        /// The Cell size row is hidden for creases and for a geodesic sized by frequency, where
        /// Frequency replaces it.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool UsesCellSize => IsLattice && !UsesFrequency;
        /// <summary>Page "2 Layout": the lattice turn (on model only the geodesic's up direction takes it).</summary>
        [Browsable(false)] [XmlIgnore] public bool UsesRotation => !OnModel || IsGeodesic;
        /// <summary>Rings or spiral (one centre; Sunflower is a lattice too, with a pattern of its own).</summary>
        [Browsable(false)] [XmlIgnore] public bool IsRingLattice => Lattice == GeoLatticeType.Rings || Lattice == GeoLatticeType.Spiral;
        /// <summary>Page "2 Layout": rings, spiral and sunflower each have their own options next to the lattice.</summary>
        [Browsable(false)] [XmlIgnore] public bool IsRadial => IsRingLattice || Lattice == GeoLatticeType.Sunflower;
        /// <summary>Rings: the band between two rings is cut. Triangles zip any two counts together; Quads demand that the two counts
        /// only double or halve (the count is doubled where the cells get too wide — the wider cell then has a fifth corner); Bricks make
        /// every band as many triangles as the inner ring and shift it by half a cell against the one before (grows outward, does not shrink).</summary>
        [Category(LatticeCat)]
        [DisplayName("Ring pattern")]
        [Description("Rings / Spiral: how the band between two rings is cut. Triangles (any two counts zip together), Quads (the count doubles where the cells get too wide — the wider cell then has a fifth corner), Bricks (each band shifted half a cell).")]
        [ShowWhen(nameof(IsRingLattice))]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel))]
        public GeoRingPattern RingPattern { get; set; }
        /// <summary>The distance between neighbouring rings (0 = the cell size); for Triangles: the height of a band.</summary>
        [Category(LatticeCat)]
        [DisplayName("Ring spacing (mm)")]
        [Description("Rings: the distance between neighbouring rings (0 = the cell size; triangles: their height).")]
        [ShowWhen(nameof(Lattice), GeoLatticeType.Rings)]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel))]
        public double RingSpacing { get; set; }
        /// <summary>Spiral arms: each ring turned by this much against the one inside it.</summary>
        [Category(LatticeCat)]
        [DisplayName("Twist (°)")]
        [Description("Rings / Spiral: each ring turned by this much against the one inside it — spiral arms (0 = straight spokes).")]
        [ShowWhen(nameof(IsRingLattice))]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel))]
        public double RingTwist { get; set; }
        /// <summary>What fills the first ring's hole. Point: a fan of triangles meeting at the centre.</summary>
        [Category(LatticeCat)]
        [DisplayName("Centre")]
        [Description("Rings / Spiral: inside the first ring — one cell (Cap), a fan of triangles meeting in the centre (Point), or no relief (Flat).")]
        [ShowWhen(nameof(IsRingLattice))]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel))]
        public GeoRingCentre RingCentre { get; set; }
        /// <summary>Custom tile: the cell the tile is modelled on (it decides the cell).</summary>
        [Category(LatticeCat)]
        [DisplayName("Cell")]
        [XmlIgnore] [GeoModes(GeoKind.CustomTile)]
        [Description("The cell the tile is modelled on: taken from the tile when you pick it; 'Draw cell outline' draws this cell (at Cell size) on the Front plane to model a new tile on.")]
        public GeoCellShape Cell { get => Lattice > GeoLatticeType.Diamond ? GeoCellShape.Hex : (GeoCellShape)Lattice; set => Lattice = (GeoLatticeType)value; }
        /// <summary>
        /// Shown for Voronoi with Cylindrical mapping and Keep shapes off the model, as its
        /// ShowWhen conditions name; 0 keeps one cell size on the faces, 100 lets the size follow
        /// the radius.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Size follows radius (%)")]
        [Description("Voronoi with Keep shapes (Cylindrical): 0 = cells of one size on the faces everywhere — more of them around where the faces are wider; 100 = the cells shrink with the radius like other lattices (the same count around at every height); between = graded. The cell size is the size at mid height; Rotation and Stretch do not apply.")]
        [ShowWhen(nameof(Lattice), GeoLatticeType.Voronoi)]
        [ShowWhen(nameof(Mode), MappingMode.Cylindrical)]
        [ShowWhen(nameof(KeepShapes))]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel))]
        public double SizeFollowsRadius { get; set; }
        /// <summary>
        /// Shift of the lattice in mm, hidden on the model; FromXml zeroes it for Sketch files
        /// older than version 2.
        /// </summary>
        [Category(PlacementCat)]
        [DisplayName("Offset X (mm)")]
        [Description("Moves the lattice (or the crease sketch) on the face (drag in the canvas).")]
        [ShowWhen(nameof(NotOnModel))]
        public double OffsetX { get; set; }
        [Category(PlacementCat)]
        [DisplayName("Offset Y (mm)")]
        [Description("Moves the lattice (or the crease sketch) on the face (drag in the canvas).")]
        [ShowWhen(nameof(NotOnModel))]
        public double OffsetY { get; set; }
        /// <summary>
        /// Shown under flat mappings and for a geodesic layout on the model, as UsesRotation says;
        /// FromXml zeroes it for Sketch files older than version 2.
        /// </summary>
        [Category(PlacementCat)]
        [PictureLabel(PagePicture.Angle)]
        [DisplayName("Rotation (°)")]
        [Description("Turns the whole lattice (or the crease sketch) about the origin on the face (Ctrl + wheel in the canvas). On model, Geodesic: turns the lattice about the up axis (Orientation).")]
        [ShowWhen(nameof(UsesRotation))]
        public double Rotation { get; set; }
        /// <summary>
        /// 0 stands for 4 × Cell size per its description, so 6 mm cells give 24 mm pieces;
        /// ApplyPreset copies it.
        /// </summary>
        [Category(LatticeCat)]
        [DisplayName("Chunk length (mm)")]
        [Description("Strips: each strip is cut into pieces of this length (one face each; the cuts are smooth seams, not creases). 0 = 4 × Cell size. Shorter follows strong waves better, longer builds faster.")]
        [ShowWhen(nameof(Lattice), GeoLatticeType.Strips)]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel))]
        public double ChunkLength { get; set; }
        /// <summary>
        /// Browsable(false) keeps it out of the grid's own listing; it still decides Warped, which
        /// the other warp rows show on, and a nonzero value turns the warp on.
        /// </summary>
        [Browsable(false)]
        [Category(WarpCat)]
        [DisplayName("Amplitude (mm)")]
        [Description("Bends the whole lattice with a wave: every lattice line becomes a curve and stays a sharp crease (0 = straight). The points move across the wave direction by up to this much.")]
        [RefreshProperties(RefreshProperties.All)]
        [ShowWhen(nameof(UsesFlatLattice))]
        [GeoModes(GeoKind.Tiles)]
        public double WarpAmplitude { get; set; }
        /// <summary>
        /// Only read while Warped is true; ApplyPreset copies it with the other warp values.
        /// </summary>
        [Browsable(false)]
        [Category(WarpCat)]
        [DisplayName("Direction (°)")]
        [Description("Direction the wave runs along, against the lattice's X: 0 = the lattice's X lines (Strips: the strip lines) become waves; 90 = its Y lines.")]
        [ShowWhen(nameof(Warped))]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel))]
        public double WarpAngle { get; set; }
        [Browsable(false)]
        [Category(WarpCat)]
        [DisplayName("Phase (°)")]
        [Description("Shifts the wave along its direction.")]
        [ShowWhen(nameof(Warped))]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel))]
        public double WarpPhase { get; set; }
        /// <summary>
        /// When on, a wave can start at zero amplitude: Warped is still true if WarpAmplitudeEnd is
        /// nonzero.
        /// </summary>
        [Browsable(false)]
        [Category(WarpCat)]
        [DisplayName("Morph across")]
        [Description("The wave changes across the faces: from Amplitude / Phase on one side to End amplitude / End phase on the other (e.g. calm lines growing into waves, or waves shifting phase line by line).")]
        [ShowWhen(nameof(Warped))]
        [RefreshProperties(RefreshProperties.All)]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel))]
        public bool WarpMorph { get; set; }
        /// <summary>
        /// Counts for Warped only while WarpMorph is on; otherwise a nonzero end amplitude alone
        /// does not warp.
        /// </summary>
        [Browsable(false)]
        [Category(WarpCat)]
        [DisplayName("End amplitude (mm)")]
        [Description("Morph across: the amplitude on the far side.")]
        [ShowWhen(nameof(Warped))]
        [ShowWhen(nameof(WarpMorph), true)]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel))]
        public double WarpAmplitudeEnd { get; set; }
        [Browsable(false)]
        [Category(WarpCat)]
        [DisplayName("End phase (°)")]
        [Description("Morph across: the phase on the far side.")]
        [ShowWhen(nameof(Warped))]
        [ShowWhen(nameof(WarpMorph), true)]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel))]
        public double WarpPhaseEnd { get; set; }
        /// <summary>
        /// 0 stands for half the faces' size per its description; shown only while Follows is true.
        /// </summary>
        [Browsable(false)]
        [Category(LatticeCat)]
        [DisplayName("Follow reach (mm)")]
        [Description("Follow edges: how far the bending spreads from the chosen sides into the faces (0 = half the faces' size). Small: only the rows near a side bend; large: the whole pattern follows the sides.")]
        [ShowWhen(nameof(Follows))]
        [GeoModes(GeoKind.Tiles)]
        [ShowWhen(nameof(NotOnModel))]
        public double FollowReach { get; set; }
        /// <summary>
        /// Needs a lattice that is not Rings, Spiral or Sunflower, and at least one enabled follow
        /// edge with nonzero influence that yields at least one point; Exists stops at the first
        /// edge that qualifies.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public bool Follows => !IsRadial && FollowEdges.Exists(e => e.Enabled && e.Influence != 0 && e.Points().Any());
        /// <summary>Page "4 Shape" → Crease height: Height above the faces in mm — positive above (embossed ridges), negative in (debossed).</summary>
        [Category(TileCat)]
        [DisplayName("Crease height (mm)")]
        [Description("The height of the curves above the faces (0 = on the faces; positive = embossed ridges, negative = debossed). The regions between them go to Height.")]
        [ShowWhen(nameof(Lattice), GeoLatticeType.Sketch)]
        [GeoModes(GeoKind.Creases)]
        public double CreaseOffset { get; set; }
        /// <summary>The pattern lattice (the faces are tiled): false = the creases are curves.</summary>
        [Browsable(false)]
        [XmlIgnore] public bool IsLattice => Lattice != GeoLatticeType.Sketch;
        /// <summary>
        /// True when either end of the wave has an amplitude; a morphing wave may have a zero
        /// start.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore] public bool Warped => WarpAmplitude != 0 || (WarpMorph && WarpAmplitudeEnd != 0);
        /// <summary>
        /// On model, tile scale is offered only when modifiers act there, in Tiles mode and not for
        /// flat panels; under flat mappings, for any lattice except Sketch and Strips, so custom
        /// tiles show it too.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool ShowsTileScale => OnModel
            ? ModifiersOnModel && Kind == GeoKind.Tiles && Profile != GeoProfile.FlatPanels
            : Lattice != GeoLatticeType.Sketch && Lattice != GeoLatticeType.Strips;
        /// <summary>
        /// Shown is not the same as applied: under flat mappings scaling also needs CleanApplies
        /// (no solid tile), and OverrideNote reports the difference.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool ScalesTiles => (OnModel || CleanApplies) && ShowsTileScale;
        [Category(TileCat)]
        [DisplayName("Top size (%)")]
        [Description("Size of the flat top in % of the cell: 0 = pointed (pyramid, dome), e.g. 50 = frustum / bevelled tile.")]
        [ShowWhen(nameof(IsLattice))]
        [GeoModes(GeoKind.Tiles)]
        public double TopSize { get; set; }
        /// <summary>
        /// RefreshProperties.All makes the grid query every row again, since many rows and flags
        /// (ShowsTileScale, SolidTiles, FlatAtZeroWanted, Kind) depend on the profile.
        /// </summary>
        [Category(TileCat)]
        [DisplayName("Profile")]
        [Description("Shape of the sides from the cell edge to the top: Linear (flat facets), Round (convex), Hollow (concave), Smooth (S-curve, flat at both ends), Pillow (a smooth cushion over the cell, no ridges inside), Formula (your own, see 'Formula'), Flat panels (like Linear, but every facet flat between its corners instead of following the faces: Height 0 = a faceted surface, e.g. a geodesic sphere). Creases: Linear / Round make a sharp crease on the curves, Hollow / Smooth a soft groove.")]
        [GeoModes(GeoKind.Tiles, GeoKind.Creases)]
        [RefreshProperties(RefreshProperties.All)]
        public GeoProfile Profile { get; set; }
        /// <summary>
        /// With an Output other than Surface body this gives CutWhyNot a reason, so Cut at margin
        /// builds whole cells unless CutAlso lists that reason.
        /// </summary>
        [Category(TileCat)]
        [DisplayName("Open top")]
        [Description("Leave the top out: an opening in every cell (needs Top size > 0). Thicken the surface body afterwards for a lattice.")]
        [ShowWhen(nameof(IsLattice))]
        [GeoModes(GeoKind.Tiles)]
        public bool OpenTop { get; set; }
        [Category(TileCat)]
        [DisplayName("Apex shift X (%)")]
        [Description("Moves the apex / top inside the cell along the lattice X, in % of the cell size (skewed pyramids).")]
        [ShowWhen(nameof(IsLattice))]
        [GeoModes(GeoKind.Tiles)]
        public double ApexX { get; set; }
        /// <summary>Page "4 Shape" → Apex shift Y: Pushes the apex / top inside the cell along the lattice Y, % of the cell.</summary>
        [Category(TileCat)]
        [DisplayName("Apex shift Y (%)")]
        [Description("Moves the apex / top inside the cell along the lattice Y, in % of the cell size.")]
        [ShowWhen(nameof(IsLattice))]
        [GeoModes(GeoKind.Tiles)]
        public double ApexY { get; set; }
        /// <summary>Page 1 → Orientation: how the faces are laid in the dialog.</summary>
        [Category(MappingCat)]
        [DisplayName("Orientation")]
        [Description("How the faces lie in the editor: UpY / UpZ / UpX = that model axis points up (the faces seen from outside), LongestHorizontal = the longest extent runs left–right, FaceU = as the face's own U direction runs (how files made before this option are shown). Not for Cylindrical: around an axis the faces stand upright already. On model, Geodesic: the axis a five-sided cell sits on (UpY / UpZ / UpX; the others: Y).")]
        [ShowWhen(nameof(UsesOrientation))]
        public MappingOrientation Orientation { get; set; }
        /// <summary>Not for Cylindrical (the faces stand upright around the axis already) and not for tile layouts on the model.</summary>
        [Browsable(false)] [XmlIgnore] public bool UsesOrientation => Mode != MappingMode.Cylindrical && (!OnModel || IsGeodesic);
        /// <summary>
        /// UpZ and UpX pick their axes; every other orientation, UpY as well as LongestHorizontal
        /// and FaceU, yields Y.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public Vec3 ModelUp => Orientation == MappingOrientation.UpZ ? Vec3.UnitZ
                                                              : Orientation == MappingOrientation.UpX ? Vec3.UnitX : Vec3.UnitY;
        [Category(MappingCat)]
        [DisplayName("Mirror")]
        [Description("Flips the layout left–right on the faces. Use it when text or shapes come out mirrored (on a surface body the side counted as outside is the face's own normal, which can point inward) or to read them from the other side, e.g. inside a cup.")]
        [ShowWhen(nameof(NotOnModel))]
        public bool Mirror { get; set; }
        /// <summary>
        /// Read with Cylindrical mapping only, the one mapping its ShowWhen names.
        /// </summary>
        [Category(MappingCat)]
        [DisplayName("Even spacing around")]
        [Description("Cylindrical only: spaced evenly along the section at every height — for oval or flattened bottles. Off: by the angle around the axis, so shapes come out squeezed where the wall is near the axis and stretched where it is far. The count around stays the same at every height either way.")]
        [ShowWhen(nameof(Mode), MappingMode.Cylindrical)]
        public bool EvenAround { get; set; }
        /// <summary>
        /// Its ShowWhen also gates SizeFollowsRadius, so with it off that row is hidden.
        /// </summary>
        [Category(MappingCat)]
        [DisplayName("Keep shapes")]
        [Description("Cylindrical only: tiles keep their proportions at every height. Off: a narrower part (a vase's neck) squeezes the cells sideways and a sloping wall stretches them along it. On: both directions are scaled alike, so the cells only get smaller where the faces get narrower (the rows closer too). True size at mid height; the count around stays the same — except Voronoi, whose cells can keep one size (Size follows radius).")]
        [ShowWhen(nameof(Mode), MappingMode.Cylindrical)]
        public bool KeepShapes { get; set; }
        [Category(MappingCat)]
        [DisplayName("Projection direction")]
        [Description("Projection only: the direction the faces are seen from (the pattern lies on a plane across it). FaceNormal = the faces' normal at their centre; ModelX / Y / Z = along that axis, seen from its + side; Custom plane = along the normal of a reference plane or planar face picked in the box below.")]
        [ShowWhen(nameof(Mode), MappingMode.Projection)]
        public ProjectionDirection Direction { get; set; }
        /// <summary>
        /// Shown for the fixed axes and the custom plane, but not for FaceNormal.
        /// </summary>
        [Category(MappingCat)]
        [AsReverseButton]
        [DisplayName("Reverse direction")]
        [Description("Projection: seen from the other side (the faces on the far side are hit first).")]
        [ShowWhen(nameof(Mode), MappingMode.Projection)]
        [ShowWhen(nameof(Direction), ProjectionDirection.ModelX, ProjectionDirection.ModelY, ProjectionDirection.ModelZ, ProjectionDirection.CustomPlane)]
        public bool ReverseDirection { get; set; }
        /// <summary>
        /// The custom plane's normal kept as three saved numbers, so it is restored from the file
        /// with the rest of the settings.
        /// </summary>
        [Browsable(false)] public double PlaneNormalX { get; set; }
        [Browsable(false)] public double PlaneNormalY { get; set; }
        [Browsable(false)] public double PlaneNormalZ { get; set; }
        /// <summary>
        /// Solid combines with SolidTiles in IntoPart: a solid custom tile keeps the bodies beside
        /// the part even with Output = Solid.
        /// </summary>
        [Category(OutputCat)]
        [DisplayName("Output")]
        [Description("Surface body: a new surface body beside the solid (combine or thicken it yourself). Solid: the relief is sewn into the solid in place of the picked faces — whole cells, with the faces' own surface between them and the faces' edges; if it does not close, the feature shows an error that says why (the solid stays as it was). A solid custom tile always gives bodies beside the part. Fixed when the feature is inserted.")]
        public GeoOutput Output { get; set; }
        /// <summary>
        /// Half the cell (stretched when Stretch &gt; 1) split into Samples − 1 steps, at least 2,
        /// and never below EdgeLand: CellSize 6, Stretch 1, Samples 5 gives 6 / 2 / 4 = 0.75 mm;
        /// Samples 2 gives 1.5 mm; CellSize 0.5 with 17 samples gives 0.016, raised to 0.1 mm.
        /// </summary>
        [Browsable(false)] [XmlIgnore]
        public double SampleSpacing => Math.Max(EdgeLand, CellSize * Math.Max(1, Stretch) / 2 / Math.Max(2, Samples - 1));
        /// <summary>A solid tile is a watertight body: it always stands beside the part.</summary>
        [Browsable(false)] [XmlIgnore] public bool SolidTiles => Profile == GeoProfile.Custom && (CustomTile?.Solid == true);
        /// <summary>Sewn into the part: Output = Solid, not with a solid tile.</summary>
        [Browsable(false)] [XmlIgnore] public bool IntoPart => Output == GeoOutput.Solid && !SolidTiles;
        /// <summary>
        /// Like the EdgeFade getter, but 0 on the model, where the edge fade is not offered.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public double EdgeFadeUsed => NotOnModel && AtBorder != GeoBorder.DropCells ? BorderFade : 0;
        /// <summary>
        /// Border handling applies only under flat mappings, and for creases or for tiles that are
        /// not solid custom tiles.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool CleanApplies => !OnModel && (Lattice == GeoLatticeType.Sketch || !SolidTiles);
        /// <summary>
        /// Enabled layer modifiers are checked first; the legacy Layers list is checked with a null
        /// guard and counts only enabled entries with a non-blank expression.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool HasLayers
        {
            get
            {
                if (Modifiers.Any(m => m.Enabled && (m is LayerFormula || m.GeoEffect == GeoTarget.Layer))) return true;
                return Layers != null && Layers.Any(l => l.Enabled && !string.IsNullOrWhiteSpace(l.Expression));
            }
        }
        /// <summary>
        /// True for relief that runs on across cell borders: layers, creases raised off the faces,
        /// or strips; it rules out CutAtEdge and FlatAtZeroWanted.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool RunsAcross => HasLayers ||
            (Lattice == GeoLatticeType.Sketch && CreaseOffset != 0) || Lattice == GeoLatticeType.Strips;
        /// <summary>
        /// The larger of the border fade (when CleanFade) and a rim that depends on the lattice:
        /// creases with CreaseWidth 3 give 6 mm (a width of 0.2 still gives 1 mm); strips with 6 mm
        /// cells and 0.75 mm spacing give max(3.75, 6) = 6 mm; other lattices give 3.75 mm.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public double RimFadeWidth =>
            Math.Max(CleanFade ? BorderFade : 0,
                     Lattice == GeoLatticeType.Sketch ? 2 * Math.Max(0.5, CreaseWidth)
                       : Lattice == GeoLatticeType.Strips ? Math.Max(FadeSpacings * SampleSpacing, CellSize) : FadeSpacings * SampleSpacing);
        /// <summary>The samples per facet, no fewer than 3 and no more than 17.</summary>
        [Browsable(false)] [XmlIgnore] public int FacetSamples => Math.Max(3, Math.Min(17, Samples));
        /// <summary>
        /// Strips get about twice the facet samples, capped at 17: 5 gives 9, 9 gives 17, 17 stays
        /// 17; every other lattice uses FacetSamples as is.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public int CutSamples => Lattice != GeoLatticeType.Strips ? FacetSamples : Math.Min(17, Math.Max(FacetSamples, 2 * FacetSamples - 1));
        /// <summary>
        /// A fade at the border is used only when border handling applies and cells are not simply
        /// dropped.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool CleanFade => CleanApplies && AtBorder != GeoBorder.DropCells;
        /// <summary>
        /// Going into the part always reaches the edge; otherwise a fading border reaches it unless
        /// it has an open band or is cut.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool StripToEdge => CleanApplies && (IntoPart || (CleanFade && !OpenBand && AtBorder != GeoBorder.Cut));
        /// <summary>
        /// Saved only when true (ShouldSerializeOpenBand); ToXml asks for version 10 when it is on
        /// with Surface body output and a Trim border.
        /// </summary>
        [Browsable(false)] public bool OpenBand { get; set; }
        public bool ShouldSerializeOpenBand() => OpenBand;
        [Browsable(false)] [XmlIgnore] public bool ShowsEdgeFade => NotOnModel;
        [Browsable(false)] [XmlIgnore] public bool ShowsFadeCurve => NotOnModel && EdgeFade > 0;
        /// <summary>
        /// ClipCells is left out of the choices for At the border, since the AtBorder setter stores
        /// it as Trim anyway; every other value is offered.
        /// </summary>
        bool IPageChoices.Offered(string property, object value) => property != nameof(AtBorder) || (GeoBorder)value != GeoBorder.ClipCells;
        /// <summary>
        /// Trim is shown as "Fade"; every other value gets null here.
        /// </summary>
        string IPageChoices.ChoiceText(string property, object value) => property == nameof(AtBorder) && (GeoBorder)value == GeoBorder.Trim ? "Fade" : null;
        /// <summary>What happens at the faces' edge; ClipCells is read as Trim.</summary>
        [Browsable(false)]
        public GeoBorder AtBorder
        {
            get => _atBorder;
            // ClipCells, from a file or from code, is stored as Trim, so AtBorder never reads back
            // as ClipCells.
            set => _atBorder = value == GeoBorder.ClipCells ? GeoBorder.Trim : value;
        }
        /// <summary>
        /// A two-way view over the four-valued AtBorder, not saved; the fade part of the choice
        /// lives in EdgeFade.
        /// </summary>
        [Category(EdgesCat)]
        [DisplayName("At the border")]
        [Description("Whole cells: only cells that lie wholly on the faces (inside the Margin) are built; beyond them the faces keep their own surface. Cut at margin: the pattern runs on to a line set in from the faces' edge by the Margin and is cut off there — every cell as it is, closed by a wall along the surface; beyond the line the faces keep their own surface. With a Margin of 0 the pattern runs to the faces' edge itself.")]
        [ShowWhen(nameof(NotOnModel))]
        [XmlIgnore]
        public GeoBorderShown Border
        {
            // Only Cut shows as Cut at margin; DropCells and Trim both show as Whole cells.
            get => AtBorder == GeoBorder.Cut ? GeoBorderShown.CutAtMargin : GeoBorderShown.WholeCells;
            set
            {
                if (value == GeoBorderShown.CutAtMargin)
                {
                    // Coming from DropCells the stored fade was not in use, so it is cleared and
                    // does not reappear as a fade along the cut line; coming from Trim the fade is
                    // kept.
                    if (AtBorder == GeoBorder.DropCells) BorderFade = 0;
                    AtBorder = GeoBorder.Cut;
                }
                else if (AtBorder == GeoBorder.Cut)
                {
                    // Leaving Cut returns to Trim if a fade is stored (e.g. BorderFade 2) and to
                    // DropCells if not; picking Whole cells when not cutting changes nothing.
                    AtBorder = BorderFade > 0 ? GeoBorder.Trim : GeoBorder.DropCells;
                }
            }
        }
        [Category(EdgesCat)]
        [DisplayName("Margin (mm)")]
        [Description("How far the pattern stays from the faces' edge. Whole cells: every cell keeps at least this distance. Cut at margin: the line where the cells are cut off — 0 = the faces' edge itself, else at least 0.5 mm.")]
        [ShowWhen(nameof(ShowsMargin))]
        public double BorderMargin { get; set; }
        /// <summary>
        /// Hidden on the model; under flat mappings the margin is offered for tile and custom tile
        /// lattices, and for creases only while the border is Cut.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool ShowsMargin => NotOnModel && ((Kind != GeoKind.Creases && Lattice != GeoLatticeType.Sketch) || AtBorder == GeoBorder.Cut);
        /// <summary>
        /// Saved only when nonzero; ToXml also asks for version 10 when it is nonzero.
        /// </summary>
        public bool ShouldSerializeBorderMargin() => BorderMargin != 0;
        /// <summary>
        /// Not saved itself: it writes BorderFade and, outside Cut, chooses between Trim and
        /// DropCells.
        /// </summary>
        [Category(EdgesCat)]
        [PictureLabel(PagePicture.Width)]
        [DisplayName("Edge fade (mm)")]
        [Description("Over this distance the cells get lower towards the faces' edge (Cut at margin: towards the line), each as a whole, so their sides stay straight. 0 = every cell at its full height. Strips taper out over it where they end.")]
        [ShowWhen(nameof(ShowsEdgeFade))]
        [XmlIgnore]
        public double EdgeFade
        {
            // Under DropCells it reads 0, although BorderFade may still hold an earlier value.
            get => AtBorder != GeoBorder.DropCells ? BorderFade : 0;
            set
            {
                // Negative input is stored as 0.
                BorderFade = Math.Max(0, value);
                // Outside Cut the fade picks the border mode: setting 1.5 under DropCells switches
                // to Trim, setting 0 under Trim switches to DropCells; under Cut the mode stays
                // and the fade applies along the cut line.
                if (AtBorder != GeoBorder.Cut) AtBorder = BorderFade > 0 ? GeoBorder.Trim : GeoBorder.DropCells;
            }
        }
        /// <summary>
        /// The saved fade distance; AtBorder decides whether it is used.
        /// </summary>
        [Browsable(false)] public double BorderFade { get; set; }
        [Browsable(false)] [XmlIgnore] public double CutMargin
        {
            // The cases are tried in order: CutAtEdge returns a negative value (the line lies past
            // the edge, e.g. −1.0 mm at Height 2); CutOnEdge puts it on the edge; a cut across on
            // the edge stops pockets 0.25 mm inside; otherwise the margin, at least 0.5 mm
            // (BorderMargin 3 stays 3).
            get
            {
                if (CutAtEdge) return -EdgeOverhangUsed;
                if (CutOnEdge) return 0;
                if (CutAcrossOnEdge) return Height < 0 ? AcrossPocketInset : 0;
                return Math.Max(CutMarginMin, BorderMargin);
            }
        }
        /// <summary>
        /// Needs the static FlatCutBent switch on and the calling thread's FlatWallsNow off, on top
        /// of the wanted conditions.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool FlatAtZero => FlatCutBent && !FlatWallsNow && FlatAtZeroWanted;
        /// <summary>
        /// Flat panels at zero height (within 1e-9 mm), nothing running across the cells, and no
        /// enabled modifier driving the height in mm.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool FlatAtZeroWanted =>
            Profile == GeoProfile.FlatPanels && Math.Abs(Height) < 1e-9 && !RunsAcross
            && !Modifiers.Any(m => m.Enabled && m.GeoEffect == GeoTarget.HeightMm);
        /// <summary>
        /// Shares its first conditions with CutOnEdge and CutAtEdge (a margin under 1e-9 counts as
        /// zero); its last condition is the exact negation of CutAtEdge's, so the two are never
        /// true together.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool CutAcrossOnEdge =>
            EdgeCutEnabled && AtBorder == GeoBorder.Cut && CleanApplies && CutWhyNot == null && BorderMargin <= 1e-9
            && IntoPart && (RunsAcross || !EdgeCutKind || FlatAtZero);
        /// <summary>
        /// Requires !IntoPart, while CutAtEdge and CutAcrossOnEdge require IntoPart, so at most one
        /// of the three holds.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool CutOnEdge =>
            EdgeCutEnabled && AtBorder == GeoBorder.Cut && CleanApplies && CutWhyNot == null && BorderMargin <= 1e-9 && !IntoPart;
        /// <summary>
        /// Grows with the relief height in either direction: Height −2 or 2 both give 0.3 + 0.7 =
        /// 1.0 mm.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public double EdgeOverhangUsed => EdgeOverhang + 0.35 * Math.Abs(Height);
        /// <summary>
        /// Static: true only while the shared SewOnEdge switch is on and the calling thread has not
        /// set SewOnEdgeFailed.
        /// </summary>
        public static bool SewOnEdgeNow => SewOnEdge && !SewOnEdgeFailed;
        /// <summary>
        /// Tiles only (EdgeCutKind), going into the part, with nothing running across and no
        /// flat-at-zero panels: then CutMargin puts the line past the edge by EdgeOverhangUsed.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool CutAtEdge =>
            EdgeCutEnabled && AtBorder == GeoBorder.Cut && CleanApplies && CutWhyNot == null && BorderMargin <= 1e-9
            && EdgeCutKind && IntoPart && !RunsAcross && !FlatAtZero;
        /// <summary>
        /// Tiles on a real lattice; custom tiles and creases are not this kind.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool EdgeCutKind => Kind == GeoKind.Tiles && Lattice != GeoLatticeType.Sketch;
        /// <summary>
        /// Cut at margin is chosen, border handling applies and nothing forbids the cut.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool CutApplies => AtBorder == GeoBorder.Cut && CleanApplies && CutWhyNot == null;
        /// <summary>Why Cut at margin builds whole cells instead (null = it cuts); a reason in CutAlso is cut anyway.</summary>
        [Browsable(false)] [XmlIgnore] public string CutWhyNot
        {
            get
            {
                // The only reason checked is open tops going into a solid; any Output other than
                // Surface body counts.
                string why = OpenTop && Output != GeoOutput.SurfaceBody ? "open tops into a solid" : null;
                // A reason listed in the static CutAlso set is waived; the match is on the exact
                // text, which OverrideNote compares against too.
                return why != null && CutAlso.Contains(why) ? null : why;
            }
        }
        /// <summary>Mapping = On model makes tiles only: undoes the mode or the mapping that was changed last and says why (null = nothing to undo).</summary>
        public string UndoOnModelMix(GeoKind shown, MappingMode lastFlat, bool opening = false)
        {
            // Nothing to undo unless On model is combined with custom tiles or creases.
            if (!OnModel || Kind == GeoKind.Tiles) return null;
            string kind = EnumText.Of(Kind);
            // When the grid showed Tiles, the mode is what changed, so the mode goes back to Tiles
            // and the mapping stays.
            if (shown == GeoKind.Tiles && !opening)
            {
                Kind = GeoKind.Tiles;
                return "Mode = " + kind + " needs a flat mapping (UV, Flatten, Projection or Cylindrical).\nChoose another Mapping first: with Mapping = On model the Mode stays Tiles.";
            }
            // Otherwise the mapping goes back to the last flat one; if that was On model too,
            // Flatten is used so the mix cannot remain.
            Mode = lastFlat == MappingMode.OnModel ? MappingMode.Flatten : lastFlat;
            // The message depends on whether this ran while a feature was opened or after a change
            // in the grid.
            if (!opening)
                return "Mapping = On model lays out tiles only: not with Mode = " + kind + ".\nSwitch Mode to Tiles first. The Mapping stays " + EnumText.Of(Mode) + ".";
            return "This feature had Mapping = On model with Mode = " + kind + ", which cannot be built (On model lays out tiles only).\nThe Mapping is now " + EnumText.Of(Mode) + ".";
        }
        /// <summary>The settings that are set but not used, joined for the status line (null = none).</summary>
        [Browsable(false)] [XmlIgnore] public string OverrideNote
        {
            get
            {
                // Every setting that is set but has no effect adds one note; the notes are joined
                // with " · " at the end.
                var notes = new List<string>();
                // Under a flat mapping CleanApplies is false only with a solid tile, whose bodies
                // stand beside the part.
                if (!CleanApplies && !OnModel)
                    notes.Add("At the border: not used with a solid tile (its bodies stand beside the part; the ones across the faces' edge are left out)");
                // Cut at margin was chosen but CutWhyNot refuses it; the open-top reason gets its
                // own wording.
                if (AtBorder == GeoBorder.Cut && CleanApplies && CutWhyNot != null)
                    notes.Add(CutWhyNot == "open tops into a solid"
                        ? "Cut at margin: open tops are cut only with Output = Surface body — whole cells are built"
                        : "Cut at margin: not with " + CutWhyNot + " yet — whole cells are built");
                // A cut across on the edge produces a note only for pockets (negative Height),
                // which end 0.25 mm inside the edge.
                if (CutApplies && CutAcrossOnEdge)
                {
                    if (Height < 0)
                        notes.Add(string.Format("Cut at margin: {0}pockets end {1:0.##} mm inside the edge", RunsAcross && EdgeCutKind ? "with a layer, " : "", AcrossPocketInset));
                }
                else if (CutApplies && BorderMargin < CutMarginMin && !CutAtEdge && !CutOnEdge)
                {
                    // A cut with a margin under 0.5 mm that is not placed on or past the edge is
                    // moved to 0.5 mm; the wording depends on EdgeCutEnabled.
                    notes.Add(EdgeCutEnabled
                        ? string.Format("Cut at margin: a Margin under {0:0.#} mm is cut {1:0.#} mm from the edge (0 = the edge itself)", CutMarginMin, CutMarginMin)
                        : string.Format("Cut at margin: cut {0:0.#} mm from the edge (a margin of 0 comes later)", CutMarginMin));
                }
                // Tile scale is shown but not applied (a solid tile under a flat mapping), and
                // something asks for it: a scale below 100 or an enabled scale modifier.
                if (ShowsTileScale && !ScalesTiles && (TileScale < 100 || Modifiers.Any(m => m.Enabled && m.GeoEffect == GeoTarget.Scale)))
                    notes.Add("Tile scale: not used with a solid tile");
                if (SolidTiles && Output == GeoOutput.Solid)
                    notes.Add("Output: bodies beside the part (a solid tile is not sewn into it)");
                // Pull is switched on but not offered; the note names which of the two blocking
                // cases holds.
                if (UsePull && !OffersPull)
                    notes.Add("Pull direction: not used with " + (SolidTiles ? "solid tiles (bodies beside the part)" : "Flat panels on the model (their height is set where the lattice is laid out)"));
                // Raising along the pull is overridden when an enabled layer modifier exists: the
                // relief is raised along the normal instead.
                if (ShowsRaise && Raise == ReliefRaise.Pull && Modifiers.Any(m => m.Enabled && (m is LayerFormula || m.GeoEffect == GeoTarget.Layer)))
                    notes.Add("Pull direction: with layers the relief is raised along the normal (layers run across the cells; each cell's own pull would part them)");
                if (OnModel)
                {
                    if (Kind != GeoKind.Tiles)
                        notes.Add("Mapping = On model works with Mode = Tiles (custom tiles and creases need a flat mapping)");
                    // Without modifiers on the model every enabled modifier counts as unused; with
                    // them, only those that do not act on the model or whose target Offers
                    // rejects, e.g. a Push modifier.
                    int modifiers = Modifiers.Count(m => m.Enabled && (!ModifiersOnModel || !m.ActsOnModel || !Offers(m.GeoEffect)));
                    // Every enabled legacy keep-out counts as unused on the model.
                    int locks = Locks.Count(l => l.Enabled);
                    var unused = new List<string>();
                    if (modifiers > 0) unused.Add(string.Format("{0} modifier(s)", modifiers));
                    if (locks > 0) unused.Add(string.Format("{0} keep-out(s)", locks));
                    // The trailing text tells apart features whose modifiers act on the model from
                    // those made before, which need to be inserted anew.
                    if (unused.Count > 0)
                        notes.Add("not used with Mapping = On model: " + string.Join(", ", unused) + (ModifiersOnModel
                            ? " (placed in the flat view, or affecting what the model does not take — on the model: Part geometry, Edge distance, Noise, Formula)"
                            : " (this feature was made before modifiers acted on the model: insert it anew to use them)"));
                    // Only Tiles mode is reported, since other modes are already reported as not
                    // working on the model.
                    if (!ModifiersOnModel && TileScale != 100 && Kind == GeoKind.Tiles)
                        notes.Add("Tile scale: not used by this feature on the model (made before it acted there: insert it anew)");
                    if (ModifiersOnModel && Profile == GeoProfile.FlatPanels
                        && (TileScale != 100 || Modifiers.Any(m => m.Enabled && m.GeoEffect == GeoTarget.Scale)))
                        notes.Add("Tile scale: not used with Flat panels on the model");
                }
                // Returns null, not an empty string, when every setting is in use.
                return notes.Count != 0 ? string.Join(" · ", notes) : null;
            }
        }
        /// <summary>Whether a modifier may affect this target with the current mode and mapping.</summary>
        public bool Offers(GeoTarget t)
        {
            // On the model only these targets apply, and only with modifiers on the model in Tiles
            // mode; Scale also needs ShowsTileScale, so flat panels lose it.
            if (OnModel)
                return ModifiersOnModel && Kind == GeoKind.Tiles
                    && (t == GeoTarget.Height || t == GeoTarget.HeightMm || t == GeoTarget.TopSize || t == GeoTarget.ApexX || t == GeoTarget.ApexY
                        || t == GeoTarget.Visibility || t == GeoTarget.KeepOut || (t == GeoTarget.Scale && ShowsTileScale));
            // Under flat mappings keep-outs, heights and layers apply to every mode, which is why
            // they are tested before the switch on Kind.
            if (t == GeoTarget.KeepOut) return true;
            if (t == GeoTarget.Height || t == GeoTarget.HeightMm || t == GeoTarget.Layer) return true;
            // Push and Twist need built-in tiles on a real lattice; Follow also excludes Rings,
            // Spiral and Sunflower.
            if (t == GeoTarget.Push || t == GeoTarget.Twist)
                return Kind == GeoKind.Tiles && Lattice != GeoLatticeType.Sketch && Profile != GeoProfile.Custom;
            if (t == GeoTarget.Follow)
                return Kind == GeoKind.Tiles && Lattice != GeoLatticeType.Sketch && Profile != GeoProfile.Custom && !IsRadial;
            switch (Kind)
            {
                // A custom tile takes only visibility and, when shown, tile scale.
                case GeoKind.CustomTile:
                    return t == GeoTarget.Visibility || (t == GeoTarget.Scale && ShowsTileScale);
                // Creases take none of the remaining targets.
                case GeoKind.Creases:
                    return false;
            }
            // Built-in tiles take Scale when it is shown.
            if (t == GeoTarget.Scale) return ShowsTileScale;
            // Every other target applies, except on Strips, where only TopSize does: Strips with
            // ApexX returns false.
            return Lattice != GeoLatticeType.Strips || t == GeoTarget.TopSize;
        }
        /// <summary>
        /// Starts at Smooth; the Area value is kept out of the choices.
        /// </summary>
        [Browsable(false)]
        [Category(EdgesCat)]
        [DisplayName("Fade curve")]
        [Description("Shape of the edge fade: Linear, Smooth (S-curve), Ease in, Ease out.")]
        [HideValues("Area")]
        [ShowWhen(nameof(ShowsFadeCurve))]
        public FalloffCurve FadeCurve { get; set; } = FalloffCurve.Smooth;
        /// <summary>
        /// Starts as an empty list, so code reading it never meets null when a file holds no
        /// entries.
        /// </summary>
        [Browsable(false)] public System.Collections.Generic.List<PullDirection> Pulls { get; set; } = new System.Collections.Generic.List<PullDirection>();
        /// <summary>The least angle each facet keeps against its pull direction (0 = no undercut).</summary>
        [Category(PullCat)]
        [DisplayName("Draft angle (°)")]
        [GeoModes(GeoKind.Tiles, GeoKind.Creases, GeoKind.CustomTile)]
        [ShowWhen(nameof(PullOn))]
        [Description("The least angle every facet keeps against its cell's pull direction (where the face itself has that much). 0 = no undercut; 1 – 3° is usual for moulded parts.")]
        public double DraftAngle { get; set; } = 1.0;
        /// <summary>
        /// Stored as typed; FacetSamples clamps it to 3 … 17, and SampleSpacing uses at least 2
        /// steps.
        /// </summary>
        [Category(QualityCat)]
        [DisplayName("Samples per facet")]
        [Description("Points per facet and direction (3–17). Flat facets need few; round profiles and strongly curved faces more.")]
        public int Samples { get; set; } = 5;
        /// <summary>
        /// Default 30,000 facets; the description puts about 12,000 at some 40 s per rebuild.
        /// </summary>
        [Category(QualityCat)]
        [DisplayName("Max facets")]
        [Description("Safety cap. Each facet is one face; about 12,000 take ~40 s per rebuild.")]
        public int MaxFacets { get; set; } = 30000;
        /// <summary>
        /// Legacy keep-out store: FromXml turns each zone into a keep-out modifier and clears the
        /// list.
        /// </summary>
        [Browsable(false)]
        public System.Collections.Generic.List<KeepOutZone> Locks { get; set; } = new System.Collections.Generic.List<KeepOutZone>();
        /// <summary>
        /// The category is written out as text equal to EdgesCat, so the row joins the Edges page.
        /// </summary>
        [Browsable(false)]
        [Category("6 Edges")]
        [DisplayName("Keep-out fade (mm)")]
        [Description("Keep-outs (+ Keep-out) with At the border = Fade: over this distance from a keep-out the cells beside it get lower, each as a whole. The cells that reach into a keep-out are left out; there the faces keep their own surface.")]
        [ShowWhen(nameof(ShowsLockFade))]
        [GeoModes(GeoKind.Tiles, GeoKind.Creases)]
        public double LockFade { get; set; } = 2.0;
        /// <summary>
        /// Legacy layer store: LayersToModifiers moves its entries into Modifiers as layer formulas
        /// and empties it.
        /// </summary>
        [Browsable(false)]
        public System.Collections.Generic.List<GeoLayer> Layers { get; set; } = new System.Collections.Generic.List<GeoLayer>();
        /// <summary>
        /// Order matters: converted layers are inserted at the front, ahead of the other modifiers.
        /// </summary>
        [Browsable(false)]
        public System.Collections.Generic.List<Modifier> Modifiers { get; set; } = new System.Collections.Generic.List<Modifier>();
    }

}
