using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Every user-tweakable value of the pattern webs. Serializes itself to XML
    /// so the feature it created can be re-edited later.
    /// </summary>
    [TypeDescriptionProvider(typeof(ShowWhenProvider))]
    public class PatternSettings : IProjectionSettings
    {
        // The property grid's categories, in the order the tool is thought through:
        // choose what to make, choose the shape it is made from, place it in its mapping,
        // decide what happens at the borders, choose what to make from it, then finer control.
        public const string ModeCat = "0 Mode";
        // Mapping before Layout: the first choice on a face is how the flat layout
        // is wrapped around it; the layout (where the shapes go) comes after.
        public const string MappingCat = "1 Mapping";
        public const string LayoutCat = "2 Layout";
        public const string PathCat = "2 Path";
        public const string ShapeCat = "3 Shape";
        public const string BodyCat = "3 Body";
        public const string SketchCat = "3 Sketch";
        public const string Placement = "4 Placement";
        public const string BorderCat = "5 Edges";
        public const string Output = "6 Output";
        public const string QualityCat = "7 Quality";
        public const string LinesCat = "39 Lines";
        public const string PullCat = "65 Pull direction";

        public const double NewFillGaps = 1.0;

        // From this many shapes a build with shaped walls gets slow (SlowWallsNote).
        public const int SlowWallsFrom = 50;

        /// <summary>
        /// The newest version ToXml writes; FromXml checks files against it.
        /// </summary>
        public const int CurrentVersion = 9;

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(PatternSettings));

        [Browsable(false), XmlIgnore] public bool UsesSize =>
            Kind == PatternKind.Pattern
                  && (Shape == ShapeType.Circle || Shape == ShapeType.Polygon || Shape == ShapeType.Slot);
        [Browsable(false), XmlIgnore] public bool UsesSides => Kind == PatternKind.Pattern && Shape == ShapeType.Polygon;
        // A sketch point counts as having a size and a rotation for the Size / Rotation modifiers.
        [Browsable(false), XmlIgnore] public bool HasOutline => Kind == PatternKind.Sketch || (Kind == PatternKind.Pattern
            && Shape != ShapeType.Point);
        [Browsable(false), XmlIgnore] public bool OnModel => Mode == MappingMode.OnModel;
        /// <summary>True wherever the shapes are laid out by a layout (all but On model,
        /// which lays them over the faces themselves).</summary>
        [Browsable(false), XmlIgnore] public bool UsesLayout => !OnModel;
        /// <summary>Where the Seed is used: Voronoi and Random, or the even spread
        /// On model.</summary>
        [Browsable(false), XmlIgnore] public bool UsesSeed => OnModel ? OnModelLayout == ScatterLayout.Even
            : Layout == PatternLayout.Voronoi || Layout == PatternLayout.Random;
        [Browsable(false), XmlIgnore] public bool UsesOrientation => Mode != MappingMode.Cylindrical && !OnModel;
        [Browsable(false), XmlIgnore] public bool UsesMirror => !OnModel;
        [Browsable(false), XmlIgnore] public bool UsesArea => UsesLayout && !IsGenerative;
        // A custom body is used at its modelled size.
        [Browsable(false), XmlIgnore] public bool BodyUsesSize => Body != BodyType.Custom;
        // Outlines that make no relief are written as curves.
        [Browsable(false), XmlIgnore] public bool WritesCurves => HasOutline && !MakesRelief;
        // --- Path (bodies along edges or sketch curves) --------------------
        [Browsable(false), XmlIgnore] public bool IsPath => Kind == PatternKind.Path;
        [Browsable(false), XmlIgnore] public bool PathMakesPoints => IsPath && PathTo == PathOutput.SketchPoints;
        // --- Output mode-gating --------------------------------------------
        // A Path in 3D sketch points has no bodies at all.
        [Browsable(false), XmlIgnore] public bool MakesBodies => !PathMakesPoints;
        [Browsable(false), XmlIgnore] public bool PathBySpacing => PathBy == PathSpacing.Spacing;
        [Browsable(false), XmlIgnore] public bool IsGenerative =>
            Kind != PatternKind.Sketch && !OnModel && Layout == PatternLayout.Generative;
        /// <summary>Curves mode with at least one enabled generator.</summary>
        [Browsable(false), XmlIgnore] public bool SketchOfGenerators =>
            Kind == PatternKind.Sketch && Generators.Any(g => g.Enabled);
        /// <summary>Where the Generators group applies.</summary>
        [Browsable(false), XmlIgnore] public bool UsesGenerators => IsGenerative || SketchOfGenerators;
        /// <summary>Where the layout's Pitch is used — off where Generative normalizes
        /// its generators to one pitch, or where no layout exists at all.</summary>
        [Browsable(false), XmlIgnore] public bool UsesPitch =>
            OnModel || !IsGenerative;
        /// <summary>Where the Placement group applies.</summary>
        [Browsable(false), XmlIgnore] public bool UsesPlacement =>
            !OnModel && (Kind != PatternKind.Sketch ? !IsGenerative : MapsSketch);
        [Browsable(false), XmlIgnore] public bool MapsSketch => Kind == PatternKind.Sketch && SketchCurves.Count > 0;
        /// <summary>A shape output that actually changes the part (faces split, or
        /// material added / cut) — as against the plain curves of Output = 3D sketch.</summary>
        [Browsable(false), XmlIgnore] public bool MakesRelief =>
            HasOutline && ShapesTo != ShapeOutput.CurvesOnly;
        /// <summary>Everything that builds a shape feature: reliefs and path bodies.</summary>
        [Browsable(false), XmlIgnore] public bool MakesFeature =>
            HasBody || (IsPath && !PathMakesPoints) || MakesRelief;
        /// <summary>The shape lines only split the faces (planes allowed), the height
        /// is not applied.</summary>
        [Browsable(false), XmlIgnore] public bool SplitsFaces => MakesRelief && ShapesTo == ShapeOutput.SplitLine;
        [Browsable(false), XmlIgnore] public bool UsesReliefHeight => MakesRelief && !SplitsFaces;
        /// <summary>Lines become bands of the line width.</summary>
        [Browsable(false), XmlIgnore] public bool Strokes =>
            HasOutline && StrokeWidth > 0.0001;
        [Browsable(false), XmlIgnore] public bool StrokeTapers => Strokes && StrokeTaper != StrokeTaper.None;
        /// <summary>True when the Overlaps rule does more than let overlaps stay.</summary>
        [Browsable(false), XmlIgnore] public bool ResolvesOverlaps => Overlap != OverlapRule.Allow;
        /// <summary>
        /// The surface is needed when a modifier asks for it or when an enabled part-contour
        /// generator is in use.
        /// </summary>
        [Browsable(false), XmlIgnore] public bool NeedsSurface =>
            SurfaceField.Needed(Modifiers) || (UsesGenerators
                && Generators.Any(g => g.Enabled && g is GenPartContours));

        // ------------------------------ Mode --------------------------------
        private PatternKind _kind = PatternKind.Pattern;
        // At category 0: what to make at all. A pattern is flat curves; a body layout is
        // solid bodies on the faces (the Pattern Bodies feature); Sketch is curves mapped
        // onto the faces as they are (no shape, no layout); a path is bodies along the
        // edges or sketch curves the user picks (Path, below).
        [Category(ModeCat), DisplayName("Mode"),
         Description("Pattern: a layout of shapes (or points) on the faces — as a split " +
                     "line, an emboss / deboss or a 3D sketch (Output). " +
                     "Body: a layout of solid bodies added to / cut from the part (the " +
                     "Pattern Bodies feature). " +
                     "Curves: curves mapped onto the faces as they are — a 2D sketch of " +
                     "this part (pick it on the page) and / or generated ones (+ " +
                     "Generator in the Task Pane: text, lines, waves, rings, grown " +
                     "patterns …); same outputs as Pattern. " +
                     "Path: solid bodies along edges or sketch curves (pick them instead " +
                     "of faces), sized and spaced by ramps.")]
        public PatternKind Kind
        {
            get { return _kind; }
            set { _kind = value; }
        }

        // ------------------------------ Section 2 ---------------------------
        // The On-model shape layouts (its own up/across axes); the flat ones are
        // laid out by the Layout property below, and the choice rows only show
        // the variant of the active mode (ShowWhen).
        [Category(LayoutCat), DisplayName("Layout"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("On model. Even: the shapes spread evenly all over the faces, a " +
                     "hexagonal packing where the surface lets it (any shape of part; " +
                     "Seed gives another spread). " +
                     "Rows around an axis: for revolved shapes (a sphere, a vase, a " +
                     "bottle) — rows around the axis, a Pitch apart along the wall, each " +
                     "with its own whole number of shapes: the same spacing everywhere, " +
                     "fewer shapes where the part is narrow, one on a pole. On faces " +
                     "that are not revolved the even layout is made and the status says so."),
         RefreshProperties(RefreshProperties.All), ShowWhen(nameof(OnModel))]
        [DefaultValue(ScatterLayout.Even)]
        public ScatterLayout OnModelLayout { get; set; }
        [Category(LayoutCat), DisplayName("Axis"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("Rows around an axis: the axis they go around. Automatic = the " +
                     "first of model Y, Z, X about which the faces are a revolved shape. " +
                     "A sphere is revolved about every axis through its centre: about the " +
                     "axis through a face's middle the rows are rings around it, about an " +
                     "axis across it they run straight over the face, close to a square grid."),
         ShowWhen(nameof(OnModelRings)), DefaultValue(RingsAxis.Auto)]
        public RingsAxis RingsAxis { get; set; }
        [Category(LayoutCat), DisplayName("Row spacing (mm)"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("Staggered: distance between the rows. 0 = the pitch."),
         ShowWhen(nameof(Layout), PatternLayout.Staggered), ShowWhen(nameof(UsesLayout))]
        public double RowSpacing { get; set; }

        [Browsable(false), XmlIgnore]
        public bool OnModelRings => OnModel && OnModelLayout == ScatterLayout.Rings;
        [Browsable(false), XmlIgnore]
        public bool UsesRowShift => OnModel ? OnModelRings : Layout == PatternLayout.Staggered;
        /// <summary>The model axis the Axis choice names; Automatic has none.</summary>
        [Browsable(false), XmlIgnore]
        public Vec3? RingsAxisDirection
        {
            // Automatic and any other value give null.
            get { return RingsAxis == RingsAxis.ModelX ? (Vec3?)Vec3.UnitX
                : RingsAxis == RingsAxis.ModelY ? (Vec3?)Vec3.UnitY
                : RingsAxis == RingsAxis.ModelZ ? (Vec3?)Vec3.UnitZ : null; }
        }

        [Category(LayoutCat), DisplayName("Size follows radius (%)"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         Description("Voronoi with Keep shapes (Cylindrical): 0 = cells of one size on " +
                     "the faces everywhere — more of them around where the faces are " +
                     "wider; 100 = the cells shrink with the radius like the rest of " +
                     "the pattern (the same count around at every height); between = " +
                     "graded. The pitch is the size at mid height; the web keeps its " +
                     "width."),
         ShowWhen(nameof(Layout), PatternLayout.Voronoi),
         ShowWhen(nameof(Mode), MappingMode.Cylindrical), ShowWhen(nameof(KeepShapes))]
        public double SizeFollowsRadius { get; set; }

        [Category(LayoutCat), DisplayName("Ring pattern"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("RingGrid: the cells between two rings — Triangles (pointing in and " +
                     "out in turn), Quads (doubling where they get too wide) or Bricks " +
                     "(each ring's cells half a cell on)."),
         ShowWhen(nameof(Layout), PatternLayout.RingGrid), ShowWhen(nameof(UsesLayout))]
        public GeoRingPattern RingPattern { get; set; }
        [Category(LayoutCat), DisplayName("Ring spacing (mm)"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("RingGrid: distance between the rings. 0 = the pitch (triangles: " +
                     "their height)."),
         ShowWhen(nameof(Layout), PatternLayout.RingGrid), ShowWhen(nameof(UsesLayout))]
        public double RingSpacing { get; set; }
        [Category(LayoutCat), DisplayName("Twist (°)"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("RingGrid: each ring turned by this much against the one inside " +
                     "it (spiral arms)."),
         ShowWhen(nameof(Layout), PatternLayout.RingGrid), ShowWhen(nameof(UsesLayout))]
        public double RingTwist { get; set; }
        [Category(LayoutCat), DisplayName("Centre"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("RingGrid: the middle — Cap (one cell), Point (a fan of triangles); " +
                     "Flat is the same as Cap here."),
         ShowWhen(nameof(Layout), PatternLayout.RingGrid), ShowWhen(nameof(UsesLayout))]
        public GeoRingCentre RingCentre { get; set; }

        // The flat choice's size (mm around the origin; 0 = automatic, the whole face);
        // generative layouts fill out from their generators, On model has its own spread.
        [Category(LayoutCat), DisplayName("Area width (mm)"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("Width of the area the layout fills, around the origin. 0 = automatic (covers the whole face)."),
         ShowWhen(nameof(UsesArea))]
        public double PatternWidth { get; set; }

        [Category(LayoutCat), DisplayName("Area height (mm)"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("Height of the area the layout fills, around the origin. 0 = automatic (covers the whole face)."),
         ShowWhen(nameof(UsesArea))]
        public double PatternHeight { get; set; }

        [Category(LayoutCat), DisplayName("Overlaps"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("Where two shapes / bodies would overlap (after the size modifiers). " +
                     "Allow: they stay. Remove: the later one is left out. Shrink: the later one shrinks until it keeps the " +
                     "clearance (left out below the smallest size). Grow: as Shrink, then each grows until it meets a " +
                     "neighbour, the margin or a keep-out (up to the largest size) — a packing. "
                     + "Push apart: crowded ones are moved apart, what still overlaps is left out. "
                     + "Generative: an earlier generator in the list wins over a later one."),
         RefreshProperties(RefreshProperties.All)]
        public OverlapRule Overlap { get; set; }
        [Category(LayoutCat), DisplayName("Hide below (%)"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("A shape / body that the size modifiers (or a generator's taper) make smaller than this share of its size is left out — a halftone ends in nothing instead of specks too small to make. 0 = off.")]
        public double HideBelow { get; set; }
        /// <summary>
        /// The lattice always starts unrotated and unshifted at a stretch of 1. Placement is
        /// applied elsewhere. Every layout other than RingGrid maps to the triangle lattice.
        /// </summary>
        internal GeoSettings LatticeSettings() => new GeoSettings
        {
            Lattice = Layout == PatternLayout.RingGrid ? GeoLatticeType.Rings : GeoLatticeType.Triangles,
            CellSize = Pitch, Stretch = 1, Rotation = 0, OffsetX = 0, OffsetY = 0,
            RingPattern = RingPattern, RingSpacing = RingSpacing, RingTwist = RingTwist,
            RingCentre = RingCentre, RingFit = RingFit, RingSymmetry = RingSymmetry
        };
        [Browsable(false), XmlIgnore]
        public bool IsLatticeLayout => Layout == PatternLayout.TriangleGrid
            || Layout == PatternLayout.RingGrid;

        [Category(LayoutCat), DisplayName("Layout"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("Arrangement of the shape centres. Square grid / Hex grid; Voronoi (organic cells); " +
                     "Staggered (rows with an adjustable shift); Rings (shapes on rings around the origin); " +
                     "Sunflower (a golden-angle spiral); Random (at least Pitch apart); Generative (points along " +
                     "lines, edge rows, rings, rays, spirals, contours or a random fill: + Generator in the Task Pane); " +
                     "Triangle grid (triangles pointing up and down in turn); Ring grid (rings of triangle, quad or " +
                     "brick cells around the origin). Mapping = On model has its own two layouts instead."),
         RefreshProperties(RefreshProperties.All), ShowWhen(nameof(UsesLayout))]
        public PatternLayout Layout { get; set; } = PatternLayout.HexGrid;

        [Category(LayoutCat), DisplayName("Pitch (mm)"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("Distance between neighbouring shape centres (Voronoi, Spiral: about; Random: the least " +
                     "distance; Radial: between the rings and along them; TriangleGrid: the triangles' side; " +
                     "RingGrid: the cells' width along a ring)."),
         ShowWhen(nameof(UsesPitch))]
        public double Pitch { get; set; } = 6.0;

        [Category(LayoutCat), DisplayName("Row shift"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("Staggered, and rows around an axis (On model): how far each row is shifted against the " +
                     "one below, as a share of the pitch (0.5 = every other row centred between; 0.25 = diagonal " +
                     "lines repeating every 4 rows; 0 = a plain grid / every row starting at the front)."),
         ShowWhen(nameof(UsesRowShift))]
        public double RowShift { get; set; } = 0.5;

        [Category(LayoutCat), DisplayName("Randomness"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("Voronoi only: how far the centres move from a regular hex grid (0 = regular, 1 = fully organic)."),
         ShowWhen(nameof(Layout), PatternLayout.Voronoi), ShowWhen(nameof(UsesLayout))]
        public double Randomness { get; set; } = 0.7;

        [Category(LayoutCat), DisplayName("Seed"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("Voronoi, Random, On model (Even): another number gives another random layout (the same number always the same)."),
         ShowWhen(nameof(UsesSeed))]
        public int Seed { get; set; } = 1;

        [Category(LayoutCat), DisplayName("Fit to outline"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("RingGrid: the ring spacing fitted so a ring lies just outside the faces' edge seen from the centre."),
         ShowWhen(nameof(Layout), PatternLayout.RingGrid), ShowWhen(nameof(UsesLayout))]
        public bool RingFit { get; set; } = true;

        [Category(LayoutCat), DisplayName("Symmetry"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("RingGrid: every ring's cell count a multiple of this (1 = free)."),
         ShowWhen(nameof(Layout), PatternLayout.RingGrid), ShowWhen(nameof(UsesLayout))]
        public int RingSymmetry { get; set; } = 1;

        [Category(LayoutCat), DisplayName("Turn with cell"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("TriangleGrid / RingGrid: each shape / body turns with its cell — the downward triangles by 180°, " +
                     "ring cells facing outward. Off: all as set by the shape rotation."),
         ShowWhen(nameof(Layout), PatternLayout.TriangleGrid, PatternLayout.RingGrid), ShowWhen(nameof(UsesLayout))]
        public bool TurnWithCell { get; set; } = true;

        [Category(LayoutCat), DisplayName("Clearance (mm)"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("Least gap kept between shapes / bodies (their outlines on the face) by Remove / Shrink — the web between holes."),
         ShowWhen(nameof(ResolvesOverlaps))]
        public double Clearance { get; set; } = 0.5;

        [Category(LayoutCat), DisplayName("Smallest size (%)"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("Shrink: a shape / body that would get smaller than this share of its size is left out."),
         ShowWhen(nameof(Overlap), OverlapRule.Shrink, OverlapRule.Grow)]
        public double MinShrink { get; set; } = 30.0;

        [Category(LayoutCat), DisplayName("Largest size (%)"), Modes(PatternKind.Pattern, PatternKind.Body),
         Description("Grow: a shape / body grows up to this share of its size where there is room."),
         ShowWhen(nameof(Overlap), OverlapRule.Grow)]
        public double MaxGrow { get; set; } = 250.0;

        // ------------------------------ Section 2 (Path) --------------------
        [Category(PathCat), DisplayName("Count by"), Modes(PatternKind.Path),
         Description("Spacing: bodies this far apart along the path (fitted so a whole number fits: around a closed chain, between corners, or end to end). " +
                     "Count: this many bodies per chain, evenly."), RefreshProperties(RefreshProperties.All)]
        public PathSpacing PathBy { get; set; }
        [Category(PathCat), DisplayName("Ends"), Modes(PatternKind.Path), ShowWhen(nameof(PathBySpacing)),
         Description("Open chains without corners: a body on both ends (the spacing fitted), the leftover at the end, " +
                     "or the leftover shared between both ends (centred).")]
        public PathEnds PathEnds { get; set; }
        [Category(PathCat), DisplayName("Start inset (mm)"), Modes(PatternKind.Path),
         Description("Open chain: the first body this far from the start. Closed chain: where round the first body sits.")]
        public double PathStartInset { get; set; }
        [Category(PathCat), DisplayName("End inset (mm)"), Modes(PatternKind.Path),
         Description("Open chain: the last body this far from the end.")]
        public double PathEndInset { get; set; }
        [Category(PathCat), AsReverseButton, DisplayName("Reverse"), Modes(PatternKind.Path), Description("The chains run the other way (where the ramps start, the insets).")]
        public bool PathReverse { get; set; }
        [Category(PathCat), DisplayName("Constant gap"), Modes(PatternKind.Path),
         Description("The gaps between the bodies stay the same when a Size ramp changes them: smaller bodies sit closer. " +
                     "Off: the centres keep the spacing.")]
        public bool PathConstantGap { get; set; }

        [Category(PathCat), DisplayName("Spacing (mm)"), Modes(PatternKind.Path),
         Description("Distance between neighbouring bodies along the path (Spacing ramps change it). Fitted to whole steps."),
         ShowWhen(nameof(PathBySpacing))]
        public double PathPitch { get; set; } = 5.0;
        [Category(PathCat), DisplayName("Count"), Modes(PatternKind.Path),
         Description("Bodies per chain (on an open chain both ends included)."),
         ShowWhen(nameof(PathBy), PathSpacing.Count)]
        public int PathCount { get; set; } = 10;
        [Category(PathCat), DisplayName("At joints"), Modes(PatternKind.Path),
         Description("Where the curves of a chain meet. Ignore: the bodies run on across. Sharp corners: a body on every corner " +
                     "(the curves turn by more than the corner angle), the spacing fitted between them. Every vertex: a body on " +
                     "every joint, each curve laid out on its own."),
         RefreshProperties(RefreshProperties.All)]
        public PathJoints PathJoints { get; set; } = PathJoints.SharpCorners;
        [Category(PathCat), DisplayName("Corner angle (°)"), Modes(PatternKind.Path),
         Description("A joint whose curves turn by more than this is a corner."),
         ShowWhen(nameof(PathJoints), PathJoints.SharpCorners)]
        public double PathCornerAngle { get; set; } = 30.0;

        [Category(BodyCat), DisplayName("Body axis"), Modes(PatternKind.Path),
         Description("Where each body points. Face normal: an edge's first face (a sketch curve: the target's nearest face). " +
                     "Other face: an edge's second face. Bisector: halfway between both faces (a bead on a box edge). Nearest face: the " +
                     "target body's face nearest the point. Sketch plane: a 2D sketch's normal. Model X / Y / Z: all the same way. " +
                     "The body's X runs along the path.")]
        public PathUp PathUp { get; set; }
        [Category(BodyCat), DisplayName("Flip axis"), Modes(PatternKind.Path),
         Description("The bodies point the other way.")]
        public bool PathFlipUp { get; set; }
        [Category(BodyCat), DisplayName("Inward offset (mm)"), Modes(PatternKind.Path),
         Description("Moves every body from the curve across onto the face (an edge's face; a sketch curve: the nearest face), " +
                     "measured on the face — a row a few mm in from a rim. 0 = on the curve (e.g. scallops cut along an edge).")]
        public double PathInward { get; set; }
        public PathEdge PathEdgeOf(int item, bool create)
        {
            // Only the first matching entry is returned, while PathParameters keeps the last one
            // per item. Duplicates are never made here, because an entry is only added when none
            // was found.
            var existing = PathEdges.FirstOrDefault(x => x.Item == item);
            if (existing == null && create) PathEdges.Add(existing = new PathEdge { Item = item });
            return existing;
        }
        /// <summary>
        /// An item without its own entry counts as not skipped.
        /// </summary>
        public bool PathSkipped(int item) { var e = PathEdgeOf(item, false); return e != null && e.Skip; }
        [Browsable(false)]
        public byte[] PathTargetRef { get; set; }

        // Length of a body along the path: a custom body with a footprint is as long as
        // the footprint's extent in X, any other body as its Size.
        public double BodyLengthAlong()
        {
            // A footprint needs at least one x, y pair. A null or shorter footprint falls back to
            // Size. The length is max x minus min x over the even indices, e.g. pairs (-3,0),
            // (5,1) give 8.
            if (Body != BodyType.Custom || CustomFootprint == null || CustomFootprint.Length < 2) return Size;
            return Enumerable.Range(0, CustomFootprint.Length / 2).Max(i => CustomFootprint[2 * i])
                - Enumerable.Range(0, CustomFootprint.Length / 2).Min(i => CustomFootprint[2 * i]);
        }

        public PathParams PathParameters() => new PathParams
        {
            By = PathBy, Spacing = PathPitch, Count = PathCount, Ends = PathEnds,
            StartInset = PathStartInset, EndInset = PathEndInset,
            Joints = PathJoints, CornerAngle = PathCornerAngle,
            Reverse = PathReverse, ConstantGap = PathConstantGap,
            BodyLength = BodyLengthAlong(),
            Ramps = PathRamps,
            // One entry per item — the last in the list wins.
            Edges = PathEdges.GroupBy(e => e.Item).ToDictionary(g => g.Key, g => g.Last()),
            MaxPoints = MaxShapes
        };

        // ------------------------------ Section 3 ---------------------------
        // Point / Cell draw themselves, no sketch needed; Custom = this part's own
        // curves, picked as 2D sketch on the page (CustomShape + transform below).
        [Category(ShapeCat), DisplayName("Shape"), Modes(PatternKind.Pattern),
         Description("Outline drawn at every pattern position. Point: one sketch point per position. " +
                     "Cell: the layout's own cell, inset (a grille; Spiral: sunflower cells). " +
                     "Custom: the curves of a 2D sketch of this part (pick it below)."),
         RefreshProperties(RefreshProperties.All)]
        public ShapeType Shape { get; set; } = ShapeType.Circle;

        [Category(ShapeCat), DisplayName("Polygon sides"), Modes(PatternKind.Pattern), ShowWhen(nameof(UsesSides)),
         Description("Only for Polygon.")]
        public int PolygonSides
        {
            get { return _polygonSides; }
            // Values below 3 are raised to 3, both when set in the grid and when loaded from XML.
            set { _polygonSides = Math.Max(3, value); }
        }
        private int _polygonSides = 6;

        // The shape's size (mm around the origin; the layout's pitch covers it).
        [Category(ShapeCat), DisplayName("Size (mm)"), Modes(PatternKind.Pattern), ShowWhen(nameof(UsesSize)),
         Description("Circle: diameter. Polygon: circumscribed diameter. Slot: overall length.")]
        public double Size { get; set; } = 4.0;
        // A Cell shape: the material between cells (the inset on each side, times
        // two) — the pitch is then the distance between cell edges. 0 = shapes touch.
        [Category(ShapeCat), DisplayName("Web width (mm)"), Modes(PatternKind.Pattern), ShowWhen(nameof(Shape), ShapeType.Cell),
         Description("Only for Cell: the width of the material left between neighbouring cells (each cell is inset by half of it).")]
        public double WebWidth { get; set; } = 1.0;
        // A Cell shape's corners: rounded by this radius or sharp. 0 = sharp.
        [Category(ShapeCat), DisplayName("Corner radius (mm)"), Modes(PatternKind.Pattern), ShowWhen(nameof(Shape), ShapeType.Cell),
         Description("Only for Cell: rounds the cell corners (0 = sharp).")]
        public double CornerRadius { get; set; } = 0.6;
        [Category(ShapeCat), DisplayName("Slot width (mm)"), Modes(PatternKind.Pattern), ShowWhen(nameof(Shape), ShapeType.Slot),
         Description("Only for Slot.")]
        public double SlotWidth { get; set; } = 2.0;

        [Category(ShapeCat), DisplayName("Shape rotation (°)"), Modes(PatternKind.Pattern),
         Description("Rotation of each individual shape around its own centre.")]
        public double ShapeRotation { get; set; }

        // --- Second shape (morph / pick by the Mix amount) ---
        [Category(ShapeCat), DisplayName("Second shape"), Modes(PatternKind.Pattern),
         Description("None: one shape. Circle / Polygon / Slot: a second shape for the same layout — every position takes " +
                     "a blend of the two (Morph: circles turning into squares across the faces) or one of them (Pick: a mix), " +
                     "by the Mix amount and the modifiers whose Affects is Mix. For the shapes Circle, Polygon, Slot and Custom."),
         ShowWhen(nameof(CanHaveSecondShape)), RefreshProperties(RefreshProperties.All)]
        public SecondShapeType SecondShape { get; set; }
        private int _secondSides = 4;
        [Category(ShapeCat), DisplayName("Second size (mm)"), Modes(PatternKind.Pattern),
         Description("The second shape's size (a circle's diameter, a polygon's circumscribed "
                     + "diameter, a slot's length)."), ShowWhen(nameof(TwoShapes))]
        public double SecondSize { get; set; } = 4.0;
        [Category(ShapeCat), DisplayName("Second slot width (mm)"), Modes(PatternKind.Pattern),
         Description("The second shape as a slot: its width."), ShowWhen(nameof(SecondIsSlot))]
        public double SecondSlotWidth { get; set; } = 2.0;
        [Category(ShapeCat), DisplayName("Second sides"), Modes(PatternKind.Pattern),
         Description("The second shape as a polygon: its sides.")]
        [ShowWhen(nameof(SecondIsPolygon))]
        public int SecondSides
        {
            get { return _secondSides; }
            // Raised to 3 at least, as PolygonSides is.
            set { _secondSides = Math.Max(3, value); }
        }
        [Category(ShapeCat), DisplayName("Second rotation (°)"), Modes(PatternKind.Pattern),
         Description("The second shape turned around its own centre (a square at 45° stands on a corner)."),
         ShowWhen(nameof(TwoShapes))]
        public double SecondRotation { get; set; }
        [Category(ShapeCat), DisplayName("Mix"), Modes(PatternKind.Pattern),
         Description(
             "Morph: each shape is a blend of the two by the Mix value at its place (50 % = half way between a circle and a square). Pick: each shape is one or the other; the Mix value is the share of the second shape there, spread evenly."),
         ShowWhen(nameof(TwoShapes))]
        public ShapeMix ShapeMixing { get; set; }
        [Category(ShapeCat), DisplayName("Mix amount (%)"), Modes(PatternKind.Pattern),
         Description(
             "0 = the first shape everywhere, 100 = the second. Modifiers with Affects = Mix add to it where they act (a gradient from 0 to 100: the first shape at one side, the second at the other)."),
         ShowWhen(nameof(TwoShapes))]
        public double MixAmount { get; set; }
        // On all the shapes with a size parameter (Circle, Polygon, Slot, Custom) —
        // never on Point or Cell.
        [Browsable(false), XmlIgnore]
        public bool CanHaveSecondShape => Kind == PatternKind.Pattern
            && (Shape == ShapeType.Circle || Shape == ShapeType.Polygon || Shape == ShapeType.Slot || Shape == ShapeType.Custom);
        [Browsable(false), XmlIgnore] public bool TwoShapes => CanHaveSecondShape && SecondShape != SecondShapeType.None;
        [Browsable(false), XmlIgnore] public bool SecondIsPolygon => TwoShapes && SecondShape == SecondShapeType.Polygon;
        [Browsable(false), XmlIgnore] public bool SecondIsSlot => TwoShapes && SecondShape == SecondShapeType.Slot;

        // The name of the Shape = Custom sketch.
        [Category(ShapeCat), DisplayName("Custom sketch"), Modes(PatternKind.Pattern), ShowWhen(nameof(Shape), ShapeType.Custom), ReadOnly(true),
         Description("The sketch used for Shape = Custom, as it was when picked (pick it again after editing it). Its origin is the shape centre, " +
                     "its X / Y the pattern X / Y.")]
        public string CustomShapeName { get; set; } = "";

        // The custom sketch's curves, stored with the settings.
        [Browsable(false)]
        public List<ShapeCurve> CustomShape { get; set; } = new List<ShapeCurve>();

        // ------------------------------ Sketch ------------------------------
        [Category(SketchCat), DisplayName("Sketch"), ReadOnly(true), Modes(PatternKind.Sketch),
         Description("The 2D sketch mapped onto the faces (pick it below; none: only the generators' curves from the Task Pane). " +
                     "Its X / Y are the canvas X / Y: draw it on the Front plane over 'Draw faces outline'. Offset, Rotation and " +
                     "Scale (Placement) move it from there. A copy is stored; pick the sketch again after editing it.")]
        public string SketchName { get; set; } = "";
        [Browsable(false)]
        public List<ShapeCurve> SketchCurves { get; set; } = new List<ShapeCurve>();

        // ------------------------------ Section 5 ---------------------------
        // Shape: samples taken along the outline before mapping. More = closer to
        // the surface.
        [Category(QualityCat), DisplayName("Samples per outline"), Modes(PatternKind.Pattern), ShowWhen(nameof(HasOutline)),
         Description("How many points each outline is sampled with before mapping. More = closer to the surface, slower.")]
        public int Segments { get; set; } = 16;

        // --------------------------- Relief shapes --------------------------
        // Body: the solid placed at every point. Sized by Size and the Size
        // modifiers, turned by the Rotation modifiers.
        [Category(BodyCat), DisplayName("Body"), Modes(PatternKind.Body, PatternKind.Path),
         RefreshProperties(RefreshProperties.All), ShowWhen(nameof(MakesBodies)),
         Description("The solid placed at every point, sized by Size and the Size modifiers, turned by the Rotation modifiers. " +
                     "Custom: a solid body of this part (pick it below), modelled at the origin pointing +Z, used at its modelled size (Scale and Size modifiers still apply).")]
        public BodyType Body { get; set; } = BodyType.Sphere;
        [Category(BodyCat), DisplayName("Custom body"), Modes(PatternKind.Body, PatternKind.Path), ShowWhen(nameof(Body), BodyType.Custom), ReadOnly(true),
         ShowWhen(nameof(MakesBodies)),
         Description("The body used for Body = Custom (pick it below). " +
                     "Its origin goes onto the face, its +Z axis along the body axis, its +X along the pattern X.")]
        public string CustomBodyName { get; set; } = "";
        [Category(BodyCat), DisplayName("Size (mm)"),
         Modes(PatternKind.Body, PatternKind.Path), XmlIgnore, ShowWhen(nameof(BodyUsesSize)),
         ShowWhen(nameof(MakesBodies)),
         Description("Sphere / cylinder / cone diameter, box width, pyramid / prism circumscribed diameter.")]
        public double BodySize { get { return Size; } set { Size = value; } }
        [Category(BodyCat), DisplayName("Sides"), Modes(PatternKind.Body, PatternKind.Path), XmlIgnore,
         MinValue(3), ShowWhen(nameof(Body), BodyType.Pyramid, BodyType.Prism), ShowWhen(nameof(MakesBodies)),
         Description("Pyramid, Prism: number of sides (3 or more; a prism with 6 is an extruded hexagon).")]
        public int BodySides { get { return PolygonSides; } set { PolygonSides = value; } }
        [Category(BodyCat), DisplayName("Body rotation (°)"), Modes(PatternKind.Body, PatternKind.Path), XmlIgnore,
         Description("Rotation of each body about its own axis."), ShowWhen(nameof(MakesBodies))]
        public double BodyRotation { get { return ShapeRotation; } set { ShapeRotation = value; } }
        // Custom body: the solid body of this part chosen as the shape at every point
        // (pick it below).
        [Browsable(false)]
        public byte[] CustomBodyRef { get; set; }

        // The custom body's footprint as x, y pairs; null = none.
        [Browsable(false)]
        public double[] CustomFootprint { get; set; }
        [Category(BodyCat), DisplayName("Body height (mm)"), Modes(PatternKind.Body, PatternKind.Path),
         Description("Box, Cylinder, Cone, Pyramid, Prism: height along the body axis. 0 = same as Size."),
         ShowWhen(nameof(Body), BodyType.Box, BodyType.Cylinder, BodyType.Cone, BodyType.Pyramid, BodyType.Prism),
         ShowWhen(nameof(MakesBodies))]
        public double BodyHeight { get; set; }
        [Category(BodyCat), DisplayName("Top size (mm)"), Modes(PatternKind.Body, PatternKind.Path),
         Description("Cone, Pyramid: diameter (size) at the top. 0 = pointed."),
         ShowWhen(nameof(Body), BodyType.Cone, BodyType.Pyramid), ShowWhen(nameof(MakesBodies))]
        public double BodyTopSize { get; set; }
        // The body's position along its axis: how far it stands out of the face when
        // positive, and how much of it sinks in when negative. Offset modifiers add to it.
        // Sphere = its center, other bodies = their base.
        [Category(BodyCat), DisplayName("Normal offset (mm)"), Modes(PatternKind.Body, PatternKind.Path),
         Description("Moves every body along its axis, outward positive (Offset modifiers add to it). " +
                     "Sphere: its centre; other bodies: their base. Negative sinks bodies into the face.")]
        public double BodyOffset { get; set; }
        // The body's axis: along the face's normal or along a model axis — all bodies
        // point the same way then.
        [Category(BodyCat), DisplayName("Body axis"), Modes(PatternKind.Body),
         Description("SurfaceNormal: each body stands on the face. Model X/Y/Z: all bodies point the same way (towards the side the face looks at). " +
                     "For a mould use the Pull direction group instead: planes, a draft angle, a check."),
         ShowWhen(nameof(ShowsAxis))]
        public BodyAxis Axis { get; set; }

        [Browsable(false), XmlIgnore]
        public bool HasBody => Kind == PatternKind.Body;
        // The shape actually drawn: a body layout places points, Curves mode its own curves.
        [Browsable(false), XmlIgnore]
        public ShapeType Effective => Kind == PatternKind.Body ? ShapeType.Point
            : Kind == PatternKind.Sketch ? ShapeType.Custom : Shape;
        [Browsable(false), XmlIgnore]
        public double BodyHeightOrSize => BodyHeight > 0 ? BodyHeight : Size;

        // --------------------------------------------------------------------
        // Where a Curves run takes its curves from: the sketch or the generators.
        [Browsable(false)]
        public SketchSource SketchFrom { get; set; }
        // --------------------------- Lines ---------------------------
        /// <summary>Open curves become bands of this width; closed sketch shapes are
        /// stroked too when Closed = Lines. 0 = off.</summary>
        [Category(LinesCat), DisplayName("Line width (mm)"), Modes(PatternKind.Pattern, PatternKind.Sketch),
         Description("Open curves — a sketch's single lines, waves, flow lines, spirals, contour lines — " +
                     "become bands of this width on the faces: closed shapes that Emboss, Deboss and Split line take (ribs, grooves), " +
                     "or their outlines in a 3D sketch. Crossing lines are one shape. " +
                     "0 = off: open curves stay curves (left out of Emboss / Deboss)."),
         RefreshProperties(RefreshProperties.All)]
        public double StrokeWidth { get; set; }

        // How a closed sketch shape takes the stroke: filled as a shape, or as a line
        // along its outline (a ring instead of a disc).
        [Category(LinesCat), DisplayName("Closed curves"), Modes(PatternKind.Pattern, PatternKind.Sketch), ShowWhen(nameof(Strokes)),
         Description("As shapes: a closed curve stays a shape (its inside is raised / cut). " +
                     "As lines: it gets the line width like the open ones — a ring instead of a disc, outlined letters, honeycomb lines from hexagons.")]
        public ClosedCurves StrokeClosed { get; set; }
        // How the line ends and its corners are made.
        [Category(LinesCat), DisplayName("Line ends"), Modes(PatternKind.Pattern, PatternKind.Sketch), ShowWhen(nameof(Strokes)),
         Description("Round: a half circle at each end. Square: the line goes on by half its width. Flat: cut off at the curve's end.")]
        public StrokeEnds StrokeEnds { get; set; }
        [Category(LinesCat), DisplayName("Line corners"), Modes(PatternKind.Pattern, PatternKind.Sketch), ShowWhen(nameof(Strokes)),
         Description("Round or Sharp (mitred; a very pointed corner is cut off).")]
        public StrokeCorners StrokeCorners { get; set; }
        // Where the line gets narrower, and how fast.
        [Category(LinesCat), DisplayName("Taper"), Modes(PatternKind.Pattern, PatternKind.Sketch), ShowWhen(nameof(Strokes)),
         Description("Open curves get narrower towards their Start, their End or Both ends (rays ending in points, leaf-shaped strokes)."),
         RefreshProperties(RefreshProperties.All)]
        public StrokeTaper StrokeTaper { get; set; }
        [Category(LinesCat), DisplayName("Taper shape"), Modes(PatternKind.Pattern, PatternKind.Sketch), ShowWhen(nameof(StrokeTapers)),
         Description("Leaf: curved sides that run into the full width without a kink. Wedge: straight sides.")]
        public StrokeTaperShape StrokeTaperShape { get; set; }

        [Category(LinesCat), DisplayName("Taper length (%)"), Modes(PatternKind.Pattern, PatternKind.Sketch), ShowWhen(nameof(StrokeTapers)),
         Description(
             "How much of each curve's length the taper takes (100 = all of it; Both ends: each end at most half).")]
        public double StrokeTaperLength { get; set; } = 100;
        [Category(LinesCat), DisplayName("Tip width (%)"), Modes(PatternKind.Pattern, PatternKind.Sketch), ShowWhen(nameof(StrokeTapers)),
         Description("The width at a tapered end as a share of the line width (0 = a point: it ends 0.05 mm wide).")]
        public double StrokeTipWidth { get; set; }
        public StrokeStyle StrokeStyle() => new StrokeStyle
        {
            Width = StrokeWidth, Ends = StrokeEnds, Corners = StrokeCorners,
            Taper = StrokeTaper, TaperShape = StrokeTaperShape,
            TaperLength = StrokeTaperLength, TipWidth = StrokeTipWidth,
        };

        // ------------------------------ Section 4 ---------------------------
        // Mapping: how the region is treated. Flatten spreads the face(s) flat
        // (never jagged); Projection casts a flat pattern; Cylindrical unrolls
        // the face(s) around their axis; On model scatters an even or row
        // layout (its own options) across the faces themselves — for spheres
        // and closed free-form shapes with no natural 2D flattening.
        [Category(MappingCat), DisplayName("Mapping"), Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         RefreshProperties(RefreshProperties.All), AlsoValues(nameof(OnModel)),
         Description("UV: follows the faces' own parameters (cylinders, wraps; one face, or faces that continue each other). " +
                     "Flatten: unfolds the face(s) into the plane, near true size everywhere, works across several connected faces. " +
                     "Projection: projects a flat pattern onto the face(s), like a decal. " +
                     "Cylindrical: unrolls the face(s) around their axis (vases, bottles, tubes), seamless all the way around; " +
                     "the axis is found from the faces (model X / Y / Z when it is close to one). " +
                     "On model: no mapping at all — the shapes are laid over the faces themselves at the Pitch (spheres, " +
                     "closed blobs, doubly curved faces: no seam, no pole, no stretch), evenly all over or in rows around an " +
                     "axis (its own Layout); the other layouts, Placement, Orientation and Mirror do not apply and are hidden.")]
        public MappingMode Mode { get; set; }
        // Where the face lies in the editor. Cylindrical ignores this: around an axis
        // the faces stand upright already.
        [Category(MappingCat), DisplayName("Orientation"), Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch), ShowWhen(nameof(UsesOrientation)),
         Description("How the faces lie in the editor: UpY / UpZ / UpX = that model axis points up (the faces seen from outside), " +
                     "LongestHorizontal = the longest extent runs left–right, FaceU = as the face's own U direction runs " +
                     "(how files made before this option are shown). Not for Cylindrical: around an axis the faces stand upright already.")]
        public MappingOrientation Orientation { get; set; }
        // Examples: text that reads mirrored from outside, the inside of a cup ...
        [Category(MappingCat), DisplayName("Mirror"), Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch), ShowWhen(nameof(UsesMirror)),
         Description("Flips the layout left–right on the faces. Use it when text or shapes come out mirrored " +
                     "(on a surface body the side counted as outside is the face's own normal, " +
                     "which can point inward) or to read them from the other side, e.g. inside a cup.")]
        public bool Mirror { get; set; }
        // An oval bottle is wider along the wrap than deep: even spacing keeps its
        // shapes evenly spaced; angle-based spacing puts them squeezed where the wall
        // is near the axis, stretched where far.
        [Category(MappingCat), DisplayName("Even spacing around"), Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         Description("Cylindrical only: spaced evenly along the section at every height — for oval or flattened " +
                     "bottles. Off: by the angle around the axis, so shapes come out squeezed where the wall is near the axis " +
                     "and stretched where it is far. The count around stays the same at every height either way."),
         ShowWhen(nameof(Mode), MappingMode.Cylindrical)]
        public bool EvenAround { get; set; }
        [Browsable(false), XmlIgnore] public double CutTurnDeg { get; set; }

        [Category(MappingCat), DisplayName("Keep shapes"),
         Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         Description("Cylindrical only: shapes keep their proportions at every height. Off: " +
                     "a narrower part (a vase's neck) squeezes shapes sideways and a sloping wall stretches them along it. On: both directions are scaled " +
                     "alike, so shapes only get smaller where the faces get narrower (the rows closer too). True size at mid height; the count around stays " +
                     "the same — except Voronoi, whose cells can keep one size (Size follows radius)."),
         ShowWhen(nameof(Mode), MappingMode.Cylindrical)]
        public bool KeepShapes { get; set; }

        // --------------------------------------------------------------------
        [Category(Placement), DisplayName("Offset X (mm)"), Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch), ShowWhen(nameof(UsesPlacement)),
         Description("Moves the pattern (or the sketch) along the canvas X. Drag in the canvas.")]
        public double OffsetX { get; set; }
        [Category(Placement), DisplayName("Offset Y (mm)"), Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch), ShowWhen(nameof(UsesPlacement)),
         Description("Moves the pattern (or the sketch) along the canvas Y. Drag in the canvas.")]
        public double OffsetY { get; set; }
        [Category(Placement), PictureLabel(PagePicture.Angle), DisplayName("Rotation (°)"), Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch), ShowWhen(nameof(UsesPlacement)),
         Description("Rotates the whole pattern (or the sketch) about the canvas origin. Ctrl + mouse wheel in the canvas.")]
        public double Rotation { get; set; }
        [Category(Placement), DisplayName("Scale"), Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch), ShowWhen(nameof(UsesPlacement)),
         Description("Uniform scale of the whole pattern (shapes and spacing) or of the sketch, about the canvas origin. Shift + mouse wheel in the canvas.")]
        public double Scale { get; set; } = 1.0;

        [Category(MappingCat), DisplayName("Projection direction"), Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch), ShowWhen(nameof(Mode), MappingMode.Projection),
         Description("Projection only: the direction the faces are seen from (the pattern lies on a plane across it). " +
                     "FaceNormal = the faces' normal at their centre; ModelX / Y / Z = along that axis, seen from its + side; " +
                     "Custom plane = along the normal of a reference plane or planar face picked in the box below.")]
        public ProjectionDirection Direction { get; set; }
        [Category(MappingCat), DisplayName("Reverse direction"), AsReverseButton, Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         ShowWhen(nameof(Mode), MappingMode.Projection),
         ShowWhen(nameof(Direction), ProjectionDirection.ModelX, ProjectionDirection.ModelY,
                 ProjectionDirection.ModelZ, ProjectionDirection.CustomPlane),
         Description("Projection: seen from the other side (the faces on the far side are hit first).")]
        public bool ReverseDirection { get; set; }
        [Category(MappingCat), DisplayName("Plane"), Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch), ReadOnly(true),
         Description("The plane whose normal is the projection direction (pick it in the box below). A reference plane is read again " +
                     "at every rebuild; a planar face's direction is stored as it was when picked."),
         ShowWhen(nameof(Mode), MappingMode.Projection), ShowWhen(nameof(Direction), ProjectionDirection.CustomPlane)]
        public string PlaneName { get; set; } = "";
        // The picked plane's normal, as it was when picked.
        [Browsable(false)]
        public double PlaneNormalX { get; set; }
        [Browsable(false)]
        public double PlaneNormalY { get; set; }
        [Browsable(false)]
        public double PlaneNormalZ { get; set; }

        // ------------------------------ Section 6 ---------------------------
        // At the border: Drop removes shapes that reach into or beyond the
        // margin — clean frame. Trim cuts them off at the margin.
        [Category(BorderCat), DisplayName("At the border"), Modes(PatternKind.Pattern),
         Description("Drop: shapes that reach into the margin or leave the face are removed. " +
                     "Trim: they are cut off at the margin."), ShowWhen(nameof(HasOutline))]
        public BorderMode AtBorder { get; set; }

        // Bodies are always dropped at the border, sketch curves always trimmed.
        [Browsable(false), XmlIgnore]
        public BorderMode Border
        {
            get
            {
                // Kind decides the border rule before AtBorder is read, so AtBorder is used only
                // for Pattern and Path.
                if (Kind == PatternKind.Body) return BorderMode.Drop;
                return Kind == PatternKind.Sketch ? BorderMode.Trim : AtBorder;
            }
        }

        [Category(BorderCat), DisplayName("Margin (mm)"), Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         Description("Minimum distance to the face edges (outer boundary and holes); also around keep-out zones. Sketch: the curves are cut there.")]
        public double Margin { get; set; } = 2.0;

        [Browsable(false)]
        public string FaceSignature { get; set; } = "";

        // --------------------------- Output ------------------
        // Relief output (Pattern and Curves): what the shapes become —
        //  Emboss = raised from the faces by the height
        //  Deboss = cut into the faces by the depth
        //  Split line = just split the faces along the shapes
        // Shape = Point always makes a 3D sketch.
        [Category(Output), DisplayName("Output"), Modes(PatternKind.Pattern, PatternKind.Sketch), ShowWhen(nameof(HasOutline)),
         RefreshProperties(RefreshProperties.All),
         Description("3D sketch: the shapes' curves in a 3D sketch. " +
             "Emboss: the closed shapes raised from the faces by the height (a Pattern Emboss feature, following the surface). " +
             "Deboss: cut into them by the depth — deeper than the wall gives holes (a Pattern Deboss feature). " +
             "Split line: the faces split along the shapes, each shape its own face (a Pattern Split feature — " +
             "for appearances, draft, offsets …). " +
             "Open curves (cut at the margin) are left out of these; a letter's counter stays free. " +
             "Shape = Point: always sketch points in a 3D sketch.")]
        public ShapeOutput ShapesTo { get; set; }
        // Relief walls: along one direction (straight), or perpendicular to the faces
        // all along the outline (follow surface).
        [Category(Output), DisplayName("Walls"), Modes(PatternKind.Pattern, PatternKind.Sketch), ShowWhen(nameof(ShowsWalls)),
         Description("Straight: every shape's walls run along one direction, the faces' normal at the shape's middle — as a milled pocket or a moulded stud has them; the floor of a Deboss and the top of an Emboss still " +
                     "follow the faces. Much faster with many shapes, and nothing is left out at a seam. A shape that spans too much of the faces' curvature for one direction (a rib around a bottle) is built the other way by itself. " +
                     "Follow surface: the walls stand perpendicular to the faces all along the outline (slower; free-form wall faces).")]
        public ReliefWalls Walls { get; set; }

        [Category(Output), PictureLabel(PagePicture.Distance), DisplayName("Height / depth (mm)"), Modes(PatternKind.Pattern, PatternKind.Sketch),
         Description("Emboss: how far the shapes stand out of the faces. Deboss: how deep they are cut in."),
         ShowWhen(nameof(UsesReliefHeight))]
        public double ReliefHeight { get; set; } = 0.5;

        // Fill gaps below: gaps the shapes leave between each other that are smaller
        // than this area (mm²) are filled.
        [Category(Output), DisplayName("Fill gaps below (mm²)"), Modes(PatternKind.Pattern, PatternKind.Sketch),
         Description("Shapes that run into each other become one shape. A gap left between them that is smaller than this area is filled: " +
                     "such specks are too small to make and often cannot be built. 0 = only gaps narrower than 0.1 mm."),
         ShowWhen(nameof(MakesRelief))]
        public double FillGapsBelow { get; set; } = 0.1;

        // A shaped wall has as many curve sections as there are shapes, and the run
        // slows with many of them. Returns the note for the run / confirm, or null
        // when nothing is slow.
        public string SlowWallsNote(int shapes)
        {
            // Null when there are no walls, when pull or parallel walls give straight walls
            // anyway, or when there are fewer than SlowWallsFrom shapes. Exactly 50 shapes already
            // gets the note.
            if (!UsesWalls || UsePull || Walls == ReliefWalls.Parallel || shapes < SlowWallsFrom) return null;
            return string.Format(
                "{0} shapes with Walls = Follow surface: the build can take minutes (Esc cancels). Walls = Straight is much faster.",
                shapes);
        }

        // --------------------------- Relief walls ---------------------------
        [Browsable(false), XmlIgnore]
        public bool UsesWalls => UsesReliefHeight;
        [Browsable(false), XmlIgnore] public bool ParallelWalls => UsesWalls && (Walls == ReliefWalls.Parallel || UsePull);
        [Browsable(false), XmlIgnore] public bool ShowsWalls => UsesWalls && !UsePull;

        // ------------------------------ Pull ---------------------------------
        // The planes are candidate pull directions: while every face a shape touches
        // looks along one of them (within 45°), the shape's walls run along it, away
        // from the faces, so the tool comes out straight — the mould's opening.
        /// <summary>Whether parallel walls along pull directions are built the skin way
        /// (<see cref="SkinKind"/>).</summary>
        public static bool SkinAlongPulls = true;

        [Category(PullCat), GroupToggle, DisplayName("Along a pull direction"),
         Modes(PatternKind.Pattern, PatternKind.Sketch, PatternKind.Body),
         Description("For moulded parts: every shape's walls — in Body mode every body's axis — run along a pull direction of the mould instead of the faces' " +
                     "normal, so the shape leaves the tool. Pick one or more reference planes below — a plane's normal is the direction, both ways (the two mould " +
                     "halves). With several planes a shape takes the first plane in the box its faces look along within 45°, else the one they look along " +
                     "most. A shape or body that cannot leave along any of them is left out and listed with its reason in the Task Pane."),
         RefreshProperties(RefreshProperties.All), ShowWhen(nameof(OffersPull))]
        public bool UsePull { get; set; }
        // Draft: the walls lean against the pull direction by this angle — a pocket
        // gets wider towards its opening, a raised shape narrower towards its top.
        // 0 = straight along the pull; 1 – 3° is usual for moulded parts.
        [Category(PullCat), DisplayName("Draft angle (°)"),
         Modes(PatternKind.Pattern, PatternKind.Sketch, PatternKind.Body),
         Description("The walls lean by this angle against the pull direction: a pocket gets wider towards its opening, " +
                     "a raised shape narrower towards its top. The shape keeps its size where it meets the faces. " +
                     "Bodies: a cylinder becomes a cone, a box / prism a pyramid stump of this angle (its size as set at its base); a cone / pyramid gets at least this angle. " +
                     "0 = straight along the pull; 1 – 3° is usual for moulded parts."),
         ShowWhen(nameof(PullOn))]
        public double DraftAngle { get; set; }
        // A shape that does not fit is left out rather than built across the part
        // (which would be unmouldable and jump from one wall to the other).
        [Category(PullCat), DisplayName("Not demouldable"),
         Modes(PatternKind.Pattern, PatternKind.Sketch, PatternKind.Body), RefreshProperties(RefreshProperties.All),
         Description("What happens to a shape that cannot leave the mould along any pull direction. " +
                     "Leave out: it is not built — the Task Pane lists it with its reason and what would help, red marks show where; " +
                     "model those by hand. Build anyway: it is built along the direction that comes nearest and listed all the same " +
                     "(to look at, not to mould)."),
         ShowWhen(nameof(PullOn))]
        public UnfitShapes Unfit { get; set; }
        // A shape that lies across a parting line: part of it looks along a pull
        // direction, part of it does not (a rib around a bottle seen from the side).
        // Leave out: the whole shape is left out and reported. Trim: cut where the
        // faces stop looking along a direction, and built in parts, each part along
        // its own direction — a strip along the parting line stays free.
        [Category(PullCat), DisplayName("Across the parting line"),
         Modes(PatternKind.Pattern, PatternKind.Sketch),
         Description("A shape that lies across a parting line (part of it looks along a pull direction, part of it does not — a rib around a bottle). " +
                     "Leave out: the whole shape is left out and listed. Trim there: it is cut where the faces stop looking along a direction and built " +
                     "in parts, each along its direction; a strip along the parting line stays free."),
         ShowWhen(nameof(PullOnRelief))]
        public PartingShapes AtParting { get; set; }

        [Browsable(false), XmlIgnore]
        public bool PullOnRelief => UsesWalls && UsePull;
        [Browsable(false), XmlIgnore]
        public bool TrimsAtParting => PullOnRelief && AtParting == PartingShapes.Trim;
        // A report of what was left out, written into a new 3D sketch after the
        // feature at every OK.
        [Category(PullCat), DisplayName("Sketch what is left out"),
         Modes(PatternKind.Pattern, PatternKind.Sketch, PatternKind.Body),
         Description("At OK the outlines of everything that was left out are written into a 3D sketch after the feature (named after it, '… left out') — where they lie on the faces, to model those by hand. " +
                     "It is written again at every OK of the feature; a rebuild alone does not change it. Off: nothing is written (the report and the red marks still say what was left out)."),
         ShowWhen(nameof(LeavesOut))]
        public bool SketchLeftOut { get; set; }
        // The left-out shapes split the faces around them, each its own face on
        // the finished relief — to be modelled by hand from there.
        [Category(PullCat), DisplayName("Split lines for what is left out"),
         Modes(PatternKind.Pattern, PatternKind.Sketch),
         Description("The faces are split along the outlines of every shape that was left out — each such shape its own face on the finished relief, " +
                     "to model it by hand from there (a cut with draft, an offset, a move). Part of the feature: it follows every rebuild."),
         ShowWhen(nameof(LeavesOutOfRelief))]
        public bool SplitLeftOut { get; set; }

        [Browsable(false), XmlIgnore]
        public bool LeavesOutOfRelief => LeavesOut && UsesWalls;
        [Browsable(false), XmlIgnore] public bool LeavesOut => PullOn && Unfit == UnfitShapes.LeaveOut;
        [Browsable(false), XmlIgnore] public bool OffersPull => UsesWalls || Kind == PatternKind.Body;
        [Browsable(false), XmlIgnore] public bool PullOn => OffersPull && UsePull;
        /// <summary>The body axis picker: only while the shared axis applies
        /// (pull directions: every shape's own walls or a body's own axis).</summary>
        [Browsable(false), XmlIgnore] public bool ShowsAxis => !PullOn;

        // --------------------------------------------------------------------
        // How written curves run between their samples:
        //  Polyline = straight lines
        //  Spline = smooth curves through the points
        [Category(Output), DisplayName("Curve type"), Modes(PatternKind.Pattern, PatternKind.Sketch),
         Description("Spline: smooth curves that follow the surface. Polyline: straight lines between samples."),
         ShowWhen(nameof(WritesCurves))]
        public CurveType CurveType { get; set; }
        // What a path makes: the bodies themselves (Pattern Path), or a sketch
        // point where each one would stand — for holes: a Hole Wizard feature on a
        // model face accepts the points of an open 3D sketch as its positions.
        [Category(Output), DisplayName("Output"), Modes(PatternKind.Path), RefreshProperties(RefreshProperties.All),
         Description("Bodies: solid bodies along the path (the Pattern Path feature). " +
                     "3D sketch points: a sketch point at every position (where a body's origin would be, offsets included) " +
                     "in the open 3D sketch or a new one — e.g. for Hole Wizard holes. " +
                     "Selecting that 3D sketch and starting Pattern Mapper opens the run again.")]
        public PathOutput PathTo { get; set; }
        [Category(Output), DisplayName("Combine"), Modes(PatternKind.Body, PatternKind.Path), ShowWhen(nameof(MakesBodies)),
         Description("Add: united with the face's body (bumps). Cut: subtracted (dimples, pockets). " +
                     "Separate bodies: new solid bodies. On a surface body: Cut (holes) or Separate bodies; Add needs a solid.")]
        public BodyCombine Combine { get; set; }

        // --------------------------------------------------------------------
        // The area of one layout cell in units of pitch² (0 for Generative).
        public double CellAreaPerPitch2()
        {
            // Used to estimate counts from the area: area / (pitch² × factor). Hex is √3/2 ≈
            // 0.866, a triangle √3/4 ≈ 0.433, and Random 1.27 per pitch². Generative is 0, so a
            // caller has to avoid dividing by it; other layouts count as a square cell.
            switch (Layout)
            {
                case PatternLayout.SquareGrid: return 1.0;         // pitch x pitch cell
                case PatternLayout.HexGrid: return Math.Sqrt(3) / 2; // hex packing
                case PatternLayout.Voronoi: return Math.Sqrt(3) / 2; // ~ relaxed hex
                case PatternLayout.TriangleGrid: return Math.Sqrt(3) / 4; // a triangle of side pitch
                case PatternLayout.Random: return 1.27;
                case PatternLayout.Generative: return 0.0;                  // curve based
                default: return 1.0;
            }
        }

        // Preview mode, kept in PreviewChoice (not written with the settings).
        [Browsable(false), XmlIgnore]
        public PreviewMode Preview
        {
            // Not kept in the settings: every instance shares the PreviewChoice mode and nothing
            // is written to the file.
            get { return PreviewChoice.Mode; }
            set { PreviewChoice.Mode = value; }
        }

        // ------------------------------ Section 2 ---------------------------

        [Category(LayoutCat), DisplayName("Follow reach (mm)"), Modes(PatternKind.Pattern, PatternKind.Body), ShowWhen(nameof(Follows)),
         Description("Follow edges: how far the bending spreads from the chosen sides into the faces (0 = half the faces' size). " +
                     "Small: only the rows near a side bend; large: the whole pattern follows the sides.")]
        public double FollowReach { get; set; }

        [Category(LayoutCat), DisplayName("Snap to whole rows"), Modes(PatternKind.Pattern, PatternKind.Body), ShowWhen(nameof(Follows)),
         Description("Follow edges: each chosen side lies halfway between two rows, so the nearest row runs half a pitch inside it.")]
        public bool FollowSnap { get; set; } = true;

        [Category(LayoutCat), DisplayName("Bend shapes"), Modes(PatternKind.Pattern), ShowWhen(nameof(Follows)),
         Description("Follow edges: on = each shape is bent with the rows (a circle near a curved side becomes an oval); " +
                     "off = only the layout bends, each shape keeps its form and turns with its row. Bodies always keep their form.")]
        public bool FollowBendShapes { get; set; } = true;

        /// <summary>
        /// Follow edges only counts when some enabled edge has a nonzero influence and at least one
        /// point. Otherwise the Follow options stay hidden.
        /// </summary>
        [Browsable(false), XmlIgnore]
        public bool Follows => !OnModel && Kind != PatternKind.Sketch && !IsGenerative && FollowsLayout
            && FollowEdges.Exists(e => e.Enabled && e.Influence != 0 && e.Points().Any());
        [Browsable(false), XmlIgnore]
        public bool FollowsLayout => Layout == PatternLayout.SquareGrid || Layout == PatternLayout.HexGrid
            || Layout == PatternLayout.Staggered || Layout == PatternLayout.Voronoi
            || Layout == PatternLayout.TriangleGrid;

        /// <summary>The layout's grid line families, rotated by the pattern Rotation
        /// and scaled with it (the spacing), in pattern millimetres.</summary>
        public System.Collections.Generic.List<LineFamily> LineFamilies()
        {
            // A Scale of zero or below is read as 1, so the spacing is never zero or flipped.
            // Rotation is in degrees and turned into radians here.
            double scale = Scale > 0 ? Scale : 1.0, rot = (Rotation) * Math.PI / 180.0, cell = Pitch * scale;
            Vec2 offset = new Vec2(OffsetX, OffsetY);
            var list = new System.Collections.Generic.List<LineFamily>();
            // Each family's Ref is the offset projected onto its normal. Unless it runs through
            // the cells, half a spacing is added, so its lines lie on the cell edges and not on
            // the centres.
            void AddFamily(double angleDeg, double spacing, bool snap, bool through = false)
            {   // a boundary passes on the sampling grid's line when its cells are
                // read through (triangle grid); otherwise on a cell's edge
                Vec2 dir = new Vec2(Math.Cos(angleDeg * Math.PI / 180.0),
                    Math.Sin(angleDeg * Math.PI / 180.0)).Rotated(rot);
                Vec2 nrm = new Vec2(-dir.Y, dir.X);
                list.Add(new LineFamily
                {
                    Dir = dir, Normal = nrm, Spacing = spacing,
                    Ref = nrm.X * offset.X + nrm.Y * offset.Y + (through ? 0 : spacing / 2),
                    LocalAngle = angleDeg,
                    Snappable = snap && spacing > 1e-9
                });
            }
            // The row distance of a hex or triangle packing: pitch × √3/2, e.g. pitch 6 gives
            // about 5.196.
            double s = cell * Math.Sqrt(3) / 2.0;
            switch (Layout)
            {
                case PatternLayout.SquareGrid:
                    AddFamily(0, cell, true);   // vertical lines (normal = +X)
                    AddFamily(90, cell, true);  // horizontal lines (normal = +Y)
                    break;
                case PatternLayout.HexGrid:
                    AddFamily(0, s, true);      // the hex packing's three row directions
                    AddFamily(60, s, true);
                    AddFamily(120, s, true);
                    break;
                case PatternLayout.Staggered:
                    // Here the rows come from RowSpacing and fall back to Pitch when it is 0, both
                    // scaled.
                    AddFamily(0, (RowSpacing > 0 ? RowSpacing : Pitch) * scale, true);  // rows stacked along Y
                    AddFamily(90, cell, false);                                          // short boundaries between cells
                    break;
                // Voronoi cell walls (about 120 degrees apart) run where its sites
                // were spread — the pitch lattice points.
                case PatternLayout.Voronoi:
                    AddFamily(0, s, false);
                    AddFamily(60, s, false);
                    AddFamily(120, s, false);
                    break;
                case PatternLayout.TriangleGrid:
                    // the sampling grid's lines — every boundary lies on one
                    AddFamily(0, s, true, through: true);
                    AddFamily(60, s, true, through: true);
                    AddFamily(120, s, true, through: true);
                    break;
            }
            return list;
        }

        // The version this file was written with — re-stamped at every save (ToXml).
        [XmlAttribute("version"), Browsable(false)]
        public int Version { get; set; }
        [Browsable(false), XmlIgnore]
        public bool NamesInFeature { get; set; }
        // Parallel walls built the skin way: along the normal always, along pull
        // directions only while SkinAlongPulls is on.
        [Browsable(false), XmlIgnore] public bool SkinKind => MakesRelief && !SplitsFaces
            && ParallelWalls && (!PullOn || SkinAlongPulls);
        // A sketch mapped together with generated curves.
        [Browsable(false), XmlIgnore] public bool SketchAndGenerators => MapsSketch && SketchOfGenerators;

        [Browsable(false)] public List<PointGenerator> Generators { get; set; } = new List<PointGenerator>();

        // ------------------------------ Section 3 ---------------------------
        // Path: the edges / sketch curves the bodies run along.
        [Category(PathCat), DisplayName("Path"), ReadOnly(true), Modes(PatternKind.Path),
         Description("The edges / sketch curves the bodies go along (pick them in the box below), joined head to tail into chains.")]
        public string PathName { get; set; } = "";
        [Browsable(false)]
        public List<PathRamp> PathRamps { get; set; } = new List<PathRamp>();
        /// <summary>Every path item's own setup (Path), by its item index.</summary>
        [Browsable(false)] public List<PathEdge> PathEdges { get; set; } = new List<PathEdge>();

        /// <summary>References to the picked curves (Path edges / sketch curves).</summary>
        [Browsable(false)] public List<PathItemRef> PathItems { get; set; } = new List<PathItemRef>();

        // ------------------------------ XML ---------------------------------
        public string ToXml()
        {
            // SketchFrom is written from the current state before serializing, so that FromXml on
            // a file below version 4 can tell which source a Curves run used.
            if (Kind == PatternKind.Sketch)
                SketchFrom = MapsSketch ? SketchSource.Sketch : SketchSource.Generators;
            // The lowest version that still reads these settings the way they are meant.
            int version;
            // The version stamped is the lowest that still reads these settings as meant, so the
            // checks run from the newest feature down and the first match wins. A file using only
            // version-2 features stays readable by older builds. Each branch names the settings
            // that first appeared in that version.
            if (MakesRelief && Math.Abs(FillGapsBelow - 0.1) > 1e-9)
                version = 9;
            else if ((OnModel && OnModelLayout == ScatterLayout.Geodesic)
                     || Modifiers.Any(m => m is EdgeDistance d && d.Excluded.Count > 0))
                version = 8;
            else if (NamesInFeature && SkinKind)
                version = 7;
            else if (PullOn)
                version = 6;
            else if (OnModelRings)
                version = 5;
            else if (SketchAndGenerators)
                version = 4;
            else if (Strokes || ParallelWalls || TwoShapes || Mode == MappingMode.OnModel
                     || Generators.Any(g => g is GenGrowth)
                     || Modifiers.Any(m => m.Target == ModifierTarget.Spacing || m.Target == ModifierTarget.Mix))
                version = 3;
            else
                version = 2;
            Version = version;
            using (var writer = new StringWriter())
            {
                Serializer.Serialize(writer, this);
                return writer.ToString();
            }
        }

        public static PatternSettings FromXml(string xml)
        {
            SettingsVersion.Check(xml, CurrentVersion, "Pattern Mapper");
            PatternSettings settings;
            using (var reader = new StringReader(xml))
                settings = (PatternSettings)Serializer.Deserialize(reader);
            // Files without a taper setting: a generator whose sizes differ tapers along its curve.
            if (!xml.Contains("<Taper>"))
            {
                foreach (var g in settings.Generators)
                    if (!(g is GenImage) && Math.Abs(g.SizeEndPercent - g.SizePercent) > 1e-9)
                        g.Taper = SizeTaper.AlongCurve;
            }
            // Files below version 2 had no Kind. A Point shape with a body becomes a Body layout
            // and gets a Circle as its shape. Anything else becomes a Pattern.
            if (settings.Version < 2)
            {
                // A missing Body element in such a file means no body. A deserialized default is
                // not enough here, so the raw XML is tested.
                if (!xml.Contains("<Body>")) settings.Body = BodyType.None;
                if (settings.Shape == ShapeType.Point && settings.Body != BodyType.None)
                {
                    settings.Kind = PatternKind.Body;
                    settings.Shape = ShapeType.Circle;
                }
                else
                    settings.Kind = PatternKind.Pattern;
            }
            // From version 4 a Curves run can map a sketch and generators together. Older files
            // used only one source, so the other one is switched off or emptied to keep them
            // building as before.
            if (settings.Version < 4 && settings.Kind == PatternKind.Sketch)
            {
                if (settings.SketchFrom == SketchSource.Sketch)
                {
                    foreach (var g in settings.Generators) g.Enabled = false;
                }
                else
                {
                    settings.SketchCurves.Clear();
                    settings.SketchName = "";
                }
            }
            // Normalize runs last, after the version upgrades, because the version-1 path can set
            // Body to None and this is what turns that None into Sphere.
            settings.Normalize();
            return settings;
        }

        public void Normalize()
        {
            // None is kept only as a loading marker. After Normalize no settings object holds Body
            // = None.
            if (Body == BodyType.None) Body = BodyType.Sphere;
        }

        /// <summary>
        /// The clone is a round trip through XML, so it copies only what is serialized. XmlIgnore
        /// members such as NamesInFeature and CutTurnDeg come back at their defaults, and ToXml
        /// also re-stamps Version and SketchFrom on this instance.
        /// </summary>
        public PatternSettings Clone() => FromXml(ToXml());

        public bool Offers(ModifierTarget t)
        {
            switch (t)
            {
                case ModifierTarget.Size:
                case ModifierTarget.Rotation:
                    return HasBody || (Kind == PatternKind.Pattern && Shape != ShapeType.Point);
                case ModifierTarget.Offset:
                    return HasBody;
                case ModifierTarget.Depth:
                    return UsesReliefHeight;
                case ModifierTarget.Spacing:
                    return !OnModel && SpacedLayouts.Supports(Layout);
                case ModifierTarget.Mix:
                    return TwoShapes;
                default:
                    return true;
            }
        }

        // The modifiers that still act when the shapes are laid on the model itself.
        public static bool ActsOnModel(Modifier m) => m is NoiseField || m is SurfaceField;

        // What is set up but not used with Mapping = On model; null when nothing.
        public string OnModelUnused()
        {
            if (!OnModel || Kind == PatternKind.Sketch) return null;
            var unused = new List<string>();
            // Only noise and surface-field modifiers still act On model. Every other enabled
            // modifier is counted as unused.
            int modifiers = Modifiers.Count(m => m.Enabled && !ActsOnModel(m));
            int keepOuts = KeepOuts.Count(z => z.Enabled);
            int generators = Generators.Count(g => g.Enabled);
            int follows = FollowEdges.Count(e => e.Enabled);
            if (modifiers > 0) unused.Add(modifiers == 1 ? "1 modifier" : string.Format("{0} modifiers", modifiers));
            if (keepOuts > 0) unused.Add(keepOuts == 1 ? "1 keep-out" : string.Format("{0} keep-outs", keepOuts));
            if (generators > 0) unused.Add(generators == 1 ? "1 generator" : string.Format("{0} generators", generators));
            if (follows > 0) unused.Add("Follow edges");
            if (unused.Count == 0) return null;
            return "not used with Mapping = On model: " + string.Join(", ", unused)
                + " (placed in the flat view — on the model the shapes lie on the part itself)";
        }

        public void ApplyPreset(PatternSettings preset, PatternKind? fixedKind = null)
        {
            // Working on a clone keeps the lists taken over below (Generators, Modifiers,
            // CustomShape) out of the preset's own instances.
            var src = preset.Clone();
            PatternKind to = fixedKind ?? src.Kind;
            // When the preset is of another kind (fixedKind forces the current one), only the
            // layout and modifiers carry over. Shape, body, line and border settings stay as they
            // are.
            bool sameKind = src.Kind == to;
            Kind = to;
            // The whole layout (number and arrangement), common to all shapes.
            Layout = src.Layout;
            Pitch = src.Pitch;
            PatternWidth = src.PatternWidth;
            PatternHeight = src.PatternHeight;
            Randomness = src.Randomness;
            Seed = src.Seed;
            SizeFollowsRadius = src.SizeFollowsRadius;
            RowSpacing = src.RowSpacing;
            RowShift = src.RowShift;
            Generators = src.Generators;
            Overlap = src.Overlap; Clearance = src.Clearance;
            MinShrink = src.MinShrink; MaxGrow = src.MaxGrow;
            HideBelow = src.HideBelow;
            RingPattern = src.RingPattern; RingSpacing = src.RingSpacing;
            RingTwist = src.RingTwist; RingCentre = src.RingCentre;
            RingFit = src.RingFit; RingSymmetry = src.RingSymmetry;
            TurnWithCell = src.TurnWithCell;
            if (sameKind)
            {
                // The shape itself.
                SecondShape = src.SecondShape; SecondSize = src.SecondSize;
                SecondSides = src.SecondSides; SecondSlotWidth = src.SecondSlotWidth;
                SecondRotation = src.SecondRotation; ShapeMixing = src.ShapeMixing; MixAmount = src.MixAmount;
                Shape = src.Shape;
                Size = src.Size; SlotWidth = src.SlotWidth; PolygonSides = src.PolygonSides;
                WebWidth = src.WebWidth; CornerRadius = src.CornerRadius;
                ShapeRotation = src.ShapeRotation; Segments = src.Segments;
                StrokeWidth = src.StrokeWidth; StrokeClosed = src.StrokeClosed;
                StrokeEnds = src.StrokeEnds; StrokeCorners = src.StrokeCorners;
                StrokeTaper = src.StrokeTaper; StrokeTaperShape = src.StrokeTaperShape;
                StrokeTaperLength = src.StrokeTaperLength; StrokeTipWidth = src.StrokeTipWidth;
                Body = src.Body; BodyHeight = src.BodyHeight; BodyTopSize = src.BodyTopSize;
                BodyOffset = src.BodyOffset;
                Axis = src.Axis;
                // A custom body reference is never taken from the preset. Custom stays only if
                // this object already has its own CustomBodyRef; otherwise it is None, and
                // Normalize below turns that into Sphere.
                if (src.Body == BodyType.Custom)
                    Body = CustomBodyRef != null ? BodyType.Custom : BodyType.None;
                // A custom shape is copied only when the preset actually holds curves, so an empty
                // preset cannot wipe out curves this object already has.
                if (src.Shape == ShapeType.Custom && (src.CustomShape?.Count ?? 0) > 0)
                { CustomShape = src.CustomShape; CustomShapeName = src.CustomShapeName; }
                Margin = src.Margin; AtBorder = src.AtBorder;
            }
            // The modifiers travel with the layout.
            Modifiers = src.Modifiers;
            // Normalize resolves a Body = None left by the custom-body check above.
            Normalize();
        }

        // --------------------------- Modifiers -------------------

        [Browsable(false)] public List<Modifier> Modifiers { get; set; } = new List<Modifier>();

        /// <summary>Areas no shape lands on.</summary>
        [Browsable(false)] public List<KeepOutZone> KeepOuts { get; set; } = new List<KeepOutZone>();

        // Follow edges: the pattern bends towards the chosen sides of the faces.
        [Browsable(false)] public List<FollowEdge> FollowEdges { get; set; } = new List<FollowEdge>();

        // The pull directions (reference planes) picked for the Pull direction group.
        [Browsable(false)] public List<PullDirection> Pulls { get; set; } = new List<PullDirection>();

        [Category(QualityCat), DisplayName("Max shapes"), Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Path),
         Description("Safety limit. Generation stops after this many shapes.")]
        public int MaxShapes { get; set; } = 3000;

        [Category(QualityCat), DisplayName("On-face tolerance (mm)"), Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         Description("A mapped point counts as 'on the face' if it is this close to it.")]
        public double FaceTolerance { get; set; } = 0.01;
    }
}
