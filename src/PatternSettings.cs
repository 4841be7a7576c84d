/*
 * Holds the settings of one pattern feature and works out from them which fields and modifiers
 * apply and what gets built. Stored fields carry grid attributes; the computed flags are hidden
 * and not stored, and the [ShowWhen] attributes refer to them by name through the
 * ShowWhenProvider. The flags build on each other: Kind, Mode, Layout, Shape and ShapesTo feed
 * HasOutline, OnModel and IsGenerative, and those feed MakesRelief, UsesWalls and PullOn. ToXml
 * stamps the lowest format version that can hold the features in use. FromXml reads a file and
 * moves older files up to the current model, so loaded objects and clones always pass through the
 * same migration.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// All settings of the Pattern Mapper. This object is shown (and edited) in a property grid
    /// and saved as XML on the feature.
    /// Categories keep the grid together, descriptions become item help, and
    /// [Modes]/[ShowWhen] attributes set which settings apply to the current choices.
    /// </summary>
    [TypeDescriptionProvider(typeof(ShowWhenProvider))]
    public class PatternSettings : IProjectionSettings
    {
        // Property grid category names.
        public const string ModeCat = "0 Mode";
        /// <summary>
        /// Category names begin with a number because the property grid sorts categories
        /// alphabetically, so the number sets their order. Several names share a number (2 Layout /
        /// 2 Path, 3 Shape / 3 Body / 3 Sketch). Their fields belong to different Kinds through
        /// [Modes], so two categories with the same number are not shown together.
        /// </summary>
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
        /// <summary>
        /// Threshold for SlowWallsNote: with follow-surface walls, 50 or more shapes bring the
        /// slow-build warning, and 49 or fewer bring nothing.
        /// </summary>
        public const int SlowWallsFrom = 50;
        /// <summary>
        /// The highest format version. ToXml writes it when a feature of the top tier is used, and
        /// FromXml passes it to SettingsVersion.Check before it reads a file. Adding a new stored
        /// feature means raising this value and adding a tier at the top of the chain in ToXml.
        /// </summary>
        public const int CurrentVersion = 14;

        /// <summary>UsesSize: the size fields apply (Circle, Polygon, Slot of a pattern).</summary>
        [Browsable(false), XmlIgnore]
        public bool UsesSize
        {
            get
            {
                // Only the Pattern kind with Circle, Polygon or Slot qualifies. Point, Cell and
                // Custom shapes have no Size field in the grid. The body kinds show the same
                // stored Size through BodySize, which has its own BodyUsesSize condition.
                return Kind == PatternKind.Pattern
                    && (Shape == ShapeType.Circle || Shape == ShapeType.Polygon || Shape == ShapeType.Slot);
            }
        }

        /// <summary>UsesSides: the shape is a polygon - its side fields apply.</summary>
        [Browsable(false), XmlIgnore]
        public bool UsesSides => Kind == PatternKind.Pattern && Shape == ShapeType.Polygon;

        /// <summary>HasOutline: shapes are outlines (a pattern with shapes or a sketch) - the mapping
        /// settings and modifiers apply; false for point shapes and bodies.</summary>
        [Browsable(false), XmlIgnore]
        public bool HasOutline => Kind == PatternKind.Sketch
                                  || Kind == PatternKind.Pattern && Shape != ShapeType.Point;

        /// <summary>OnModel: the layout is laid over the faces themselves (Mode = OnModel): the
        /// mapping, placement and the flat-pattern layouts do not apply.</summary>
        [Browsable(false), XmlIgnore]
        public bool OnModel => Mode == MappingMode.OnModel;

        /// <summary>The flat pattern is drawn and the shapes are mapped from it (every mode but
        /// On model).</summary>
        [Browsable(false), XmlIgnore]
        public bool UsesLayout => !OnModel;

        /// <summary>True when the seed matters: Voronoi and Random flat layouts, or the even
        /// layout on the model.</summary>
        [Browsable(false), XmlIgnore]
        public bool UsesSeed => OnModel
            ? OnModelLayout == ScatterLayout.Even
            : Layout == PatternLayout.Voronoi || Layout == PatternLayout.Random;

        /// <summary>Orientation applies (every mode but Cylindrical and On model, where the faces
        /// stand upright already / the curved faces have no direction to flatten by).</summary>
        [Browsable(false), XmlIgnore]
        public bool UsesOrientation => Mode != MappingMode.Cylindrical && !OnModel;

        /// <summary>Mirror applies (not On model: a flat flip there has no meaning).</summary>
        [Browsable(false), XmlIgnore]
        public bool UsesMirror => !OnModel;

        /// <summary>The layout area (Area width/height) is honoured.</summary>
        [Browsable(false), XmlIgnore]
        public bool UsesArea => UsesLayout && !IsGenerative;

        /// <summary>A size is shown for the body: every type but Custom takes its own size.</summary>
        [Browsable(false), XmlIgnore]
        public bool BodyUsesSize => Body != BodyType.Custom;

        /// <summary>WritesCurves: the output is a sketch (a 3D sketch): the 3D sketch and best-fit options apply.</summary>
        [Browsable(false), XmlIgnore]
        public bool WritesCurves => HasOutline && !MakesRelief;

        /// <summary>The pattern is a path mapping: bodies (or sketch points) laid along edges or curves.</summary>
        [Browsable(false), XmlIgnore]
        public bool IsPath => Kind == PatternKind.Path;

        /// <summary>A path mapping put into sketch points: no bodies.</summary>
        [Browsable(false), XmlIgnore]
        public bool PathMakesPoints => IsPath && PathTo == PathOutput.SketchPoints;

        /// <summary>Solid bodies are made (not a path mapping put into sketch points).</summary>
        [Browsable(false), XmlIgnore]
        public bool MakesBodies => !PathMakesPoints;

        /// <summary>The path's bodies (or sketch points) are laid out by Spacing (else by Count).</summary>
        [Browsable(false), XmlIgnore]
        public bool PathBySpacing => PathBy == PathSpacing.Spacing;

        /// <summary>Layout is Generative: the shapes come from generators (or the sketch's curves), not
        /// from the pitch arrangement; the area / spacing settings do not apply.</summary>
        [Browsable(false), XmlIgnore]
        public bool IsGenerative => Kind != PatternKind.Sketch && Mode != MappingMode.OnModel
                                    && Layout == PatternLayout.Generative;

        /// <summary>A sketch pattern that has enabled generators.</summary>
        [Browsable(false), XmlIgnore]
        public bool SketchOfGenerators => Kind == PatternKind.Sketch
                                          && Generators.Any(g => g.Enabled);

        /// <summary>Generator settings apply (the shapes come from generators: a generative layout, or
        /// a sketch that has generators).</summary>
        [Browsable(false), XmlIgnore]
        public bool UsesGenerators => IsGenerative || SketchOfGenerators;

        /// <summary>Spacing / Randomness / Seed apply (the regularly arranged layouts, or on the
        /// model; not Generative).</summary>
        [Browsable(false), XmlIgnore]
        public bool UsesPitch => OnModel || !IsGenerative;

        /// <summary>Rotation / Offset / Scale apply to the pattern flat, or to a sketch's curves: not
        /// when there are no curves to place.</summary>
        [Browsable(false), XmlIgnore]
        public bool UsesPlacement => !OnModel
            && (Kind == PatternKind.Sketch ? MapsSketch : !IsGenerative);

        /// <summary>A sketch is mapped (it has curves to place).</summary>
        [Browsable(false), XmlIgnore]
        public bool MapsSketch => Kind == PatternKind.Sketch && SketchCurves.Count > 0;

        /// <summary>The outlines go into a relief or split line rather than a 3D sketch.</summary>
        [Browsable(false), XmlIgnore]
        public bool MakesRelief => HasOutline && ShapesTo != ShapeOutput.Sketch3D;

        /// <summary>The generator will build a feature: bodies, a path that is not put into sketch
        /// points, or a relief.</summary>
        [Browsable(false), XmlIgnore]
        public bool MakesFeature => HasBody || (IsPath && !PathMakesPoints) || MakesRelief;

        /// <summary>The relief splits the faces (Split line): the height does not apply.</summary>
        [Browsable(false), XmlIgnore]
        public bool SplitsFaces => MakesRelief && ShapesTo == ShapeOutput.SplitLine;

        /// <summary>The relief also moves the shapes themselves (Emboss / Deboss): the height applies,
        /// so the modifiers acting on it (Depth) can be chosen.</summary>
        [Browsable(false), XmlIgnore]
        public bool UsesReliefHeight => MakesRelief && !SplitsFaces;

        /// <summary>The mapped shapes are drawn as lines of a set width: Emboss / Deboss are then
        /// skins around the lines.</summary>
        [Browsable(false), XmlIgnore]
        public bool Strokes => HasOutline && StrokeWidth > 0.0001;

        /// <summary>The lines taper at some or all of their ends.</summary>
        [Browsable(false), XmlIgnore]
        public bool StrokeTapers => Strokes && StrokeTaper != StrokeTaper.None;

        /// <summary>Overlaps are resolved (Overlap is not Allow).</summary>
        [Browsable(false), XmlIgnore]
        public bool ResolvesOverlaps => Overlap != OverlapRule.Allow;

        /// <summary>True when a surface field must be built (surface-field modifiers, or an enabled
        /// part-contours generator).</summary>
        [Browsable(false), XmlIgnore]
        public bool NeedsSurface =>
            SurfaceField.Needed(Modifiers)
            || (UsesGenerators && Generators.Any(g => g.Enabled && g is GenPartContours));

        // ===== Pattern mode =====

        [Category(ModeCat), DisplayName("Mode"),
         Description("Pattern: a layout of shapes (or points) on the faces — as a split line, " +
                     "an emboss / deboss or a 3D sketch (Output). " +
                     "Body: a layout of solid bodies added to / cut from the part (the Pattern " +
                     "Bodies feature). " +
                     "Curves: curves mapped onto the faces as they are — a 2D sketch of this part " +
                     "(pick it on the page) and / or generated ones (+ Generator in the Task " +
                     "Pane: text, lines, waves, rings, grown patterns …); same outputs as Pattern. " +
                     "Path: solid bodies along edges or sketch curves (pick them instead of faces), " +
                     "sized and spaced by ramps.")]
        public PatternKind Kind { get; set; }

        /// <summary>
        /// Used only when OnModel is true, and then it takes the place of Layout.
        /// RefreshProperties.All makes the grid query all properties again after a change, so
        /// RingsAxis and RowShift appear or disappear at once. DefaultValue makes the XML
        /// serializer leave the element out when the value is Even.
        /// </summary>
        [Category(LayoutCat), DisplayName("Layout"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         DefaultValue(ScatterLayout.Even),
         Description("On model. " +
                     "Even: the shapes spread evenly all over the faces, a hexagonal packing where the " +
                     "surface lets it (any shape of part; Seed gives another spread). " +
                     "Rows around an axis: for revolved shapes (a sphere, a vase, a bottle) — rows " +
                     "around the axis, a Pitch apart along the wall, each with its own whole number " +
                     "of shapes: the same spacing everywhere, fewer shapes where the part is narrow, " +
                     "one on a pole. On faces that are not revolved the even layout is made and the " +
                     "status says so.")]
        [RefreshProperties(RefreshProperties.All)]
        [ShowWhen("OnModel")]
        public ScatterLayout OnModelLayout { get; set; }

        /// <summary>
        /// Read through RingsAxisDirection. Auto gives null there, and the ModelX/Y/Z choices give
        /// the unit vectors.
        /// </summary>
        [Category(LayoutCat), DisplayName("Axis"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("OnModelRings"),
         DefaultValue(RingsAxis.Auto),
         Description("Rows around an axis: the axis they go around. Automatic = the first of model " +
                     "Y, Z, X about which the faces are a revolved shape. A sphere is revolved about " +
                     "every axis through its centre: about the axis through a face's middle the rows " +
                     "are rings around it, about an axis across it they run straight over the face, " +
                     "close to a square grid.")]
        public RingsAxis RingsAxis { get; set; }

        /// <summary>
        /// Another view of Pitch. It is XmlIgnore, so the value is stored once, under Pitch.
        /// GridSpacings shows this field and ShowsPitch hides the Pitch field under the same
        /// condition, so the grid always shows exactly one of the two.
        /// </summary>
        [Category(LayoutCat), DisplayName("Horizontal spacing (mm)"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         XmlIgnore, ShowWhen("GridSpacings"),
         Description("Distance between neighbouring shape centres along a row (the pattern's X, " +
                     "before Rotation). Around a closed face it is fitted to a whole number of " +
                     "shapes.")]
        public double HorizontalSpacing { get => Pitch; set => Pitch = value; }

        /// <summary>
        /// Stored as RowSpacing, where 0 means "use the pitch". RowStep turns this into the working
        /// row pitch for the square grid and staggered layouts.
        /// </summary>
        [Category(LayoutCat), DisplayName("Vertical spacing (mm)"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         XmlIgnore, ShowWhen("GridSpacings"),
         Description("Distance between the rows (the pattern's Y, before Rotation). 0 = the " +
                     "horizontal spacing. A value stays exactly as set, also around a closed face, " +
                     "where only the horizontal spacing is fitted.")]
        public double VerticalSpacing
        {
            // Returns the raw stored value, so the grid shows 0 when the rows follow the pitch,
            // not the pitch itself.
            get => RowSpacing;
            // Once a value is typed here RowsExact stays true, and only ApplyPreset in this class
            // sets it again. FitsPitchOnly and the staggered version-12 tier in ToXml both depend
            // on it.
            set { RowSpacing = value; RowsExact = true; }  // VerticalSpacing writes keep the value exactly
        }

        /// <summary>The stored row pitch. 0 = the pitch.</summary>
        [Browsable(false)]
        public double RowSpacing { get; set; } = 0;

        /// <summary>RowSpacing is kept exactly as set (set by VerticalSpacing).</summary>
        [Browsable(false)]
        [DefaultValue(false)]
        public bool RowsExact { get; set; }

        /// <summary>The grid spacing fields apply: the square grid and staggered layouts.</summary>
        [Browsable(false), XmlIgnore]
        public bool GridSpacings => UsesLayout && !IsGenerative
            && (Layout == PatternLayout.SquareGrid || Layout == PatternLayout.Staggered);

        /// <summary>The Pitch field applies: not where the grid spacing fields take its place.</summary>
        [Browsable(false), XmlIgnore]
        public bool ShowsPitch => UsesPitch && !GridSpacings;

        /// <summary>The row pitch for this layout: the stored row spacing when it goes with
        /// GridSpacings and is set, else the pitch.</summary>
        [Browsable(false), XmlIgnore]
        public double RowStep => GridSpacings && RowSpacing > 0 ? RowSpacing : Pitch;

        /// <summary>A row spacing is set exactly for a grid layout.</summary>
        [Browsable(false), XmlIgnore]
        public bool FitsPitchOnly => RowsExact && RowSpacing > 0 && GridSpacings;

        // ===== Layout =====

        [Category(LayoutCat), DisplayName("Layout"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         RefreshProperties(RefreshProperties.All),
         ShowWhen("UsesLayout"),
         Description("Arrangement of the shape centres. Square grid / Hex grid; Voronoi (organic " +
                     "cells); Staggered (rows with an adjustable shift); Rings (shapes on rings around " +
                     "the origin); Sunflower (a golden-angle spiral); Random (at least Pitch apart); " +
                     "Generative (points along lines, edge rows, rings, rays, spirals, contours or a " +
                     "random fill: + Generator in the Task Pane); Triangle grid (triangles pointing up " +
                     "and down in turn); Ring grid (rings of triangle, quad or brick cells around the " +
                     "origin). Mapping = On model has its own two layouts instead.")]
        public PatternLayout Layout { get; set; } = PatternLayout.HexGrid;

        /// <summary>
        /// The base spacing of every flat layout. LineFamilies scales it by Scale, LatticeSettings
        /// passes it as the cell size, and CellAreaPerPitch2 divides by it, with a floor of 1e-9 so
        /// that a pitch of 0 gives no division by zero.
        /// </summary>
        [Category(LayoutCat), DisplayName("Pitch (mm)"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("ShowsPitch"),
         Description("Distance between neighbouring shape centres (Voronoi, Spiral: about; Random: " +
                     "the least distance; Radial: between the rings and along them; TriangleGrid: the " +
                     "triangles' side; RingGrid: the cells' width along a ring).")]
        public double Pitch { get; set; } = 6;

        /// <summary>
        /// A share of the pitch, not a length. With a pitch of 6 and 0.5, each staggered row starts
        /// 3 mm along from the row below. With 0.25 it starts 1.5 mm along, so the pattern repeats
        /// every 4 rows.
        /// </summary>
        [Category(LayoutCat), DisplayName("Row shift"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("UsesRowShift"),
         Description("Staggered, and rows around an axis (On model): how far each row is shifted " +
                     "against the one below, as a share of the pitch (0.5 = every other row centred " +
                     "between; 0.25 = diagonal lines repeating every 4 rows; 0 = a plain grid / every " +
                     "row starting at the front).")]
        public double RowShift { get; set; } = 0.5;

        /// <summary>
        /// Only the Voronoi layout reads it. It is stored whatever the layout, so switching back to
        /// Voronoi brings the last value back.
        /// </summary>
        [Category(LayoutCat), DisplayName("Randomness"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("Layout", PatternLayout.Voronoi), ShowWhen("UsesLayout"),
         Description("Voronoi only: how far the centres move from a regular hex grid (0 = regular, " +
                     "1 = fully organic).")]
        public double Randomness { get; set; } = 0.7;

        /// <summary>
        /// UsesSeed decides when the field is shown: Voronoi or Random when flat, or the Even
        /// layout when Mode is On model. The value is stored in every mode.
        /// </summary>
        [Category(LayoutCat), DisplayName("Seed"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("UsesSeed"),
         Description("Voronoi, Random, On model (Even): another number gives another random layout " +
                     "(the same number always the same).")]
        public int Seed { get; set; } = 1;

        /// <summary>Rows around an axis on the model.</summary>
        [Browsable(false), XmlIgnore]
        public bool OnModelRings => OnModel && OnModelLayout == ScatterLayout.Rings;

        /// <summary>Row shift applies: the staggered layout flat, or rows around an axis on the model.</summary>
        [Browsable(false), XmlIgnore]
        public bool UsesRowShift => OnModel ? OnModelRings : Layout == PatternLayout.Staggered;

        /// <summary>The model axis picked for the rows, or null for Automatic.</summary>
        [Browsable(false), XmlIgnore]
        public Vec3? RingsAxisDirection => RingsAxis == RingsAxis.ModelX ? Vec3.UnitX
            : RingsAxis == RingsAxis.ModelY ? Vec3.UnitY
            : RingsAxis == RingsAxis.ModelZ ? Vec3.UnitZ : (Vec3?)null;

        /// <summary>
        /// A percentage from 0 to 100 that applies only when all three conditions hold: the Voronoi
        /// layout, Cylindrical mapping and Keep shapes. ApplyPreset copies it with the other layout
        /// fields.
        /// </summary>
        [Category(LayoutCat), DisplayName("Size follows radius (%)"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("Layout", PatternLayout.Voronoi), ShowWhen("Mode", MappingMode.Cylindrical), ShowWhen("KeepShapes"),
         Description("Voronoi with Keep shapes (Cylindrical): 0 = cells of one size on the faces " +
                     "everywhere — more of them around where the faces are wider; 100 = the cells " +
                     "shrink with the radius like the rest of the pattern (the same count around at " +
                     "every height); between = graded. The pitch is the size at mid height; the web " +
                     "keeps its width.")]
        public double SizeFollowsRadius { get; set; }

        /// <summary>
        /// This field and the ring fields after it feed LatticeSettings, which turns them into
        /// GeoSettings with a Radial lattice for the ring grid.
        /// </summary>
        [Category(LayoutCat), DisplayName("Ring pattern"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("Layout", PatternLayout.RingGrid), ShowWhen("UsesLayout"),
         Description("RingGrid: the cells between two rings — Triangles (pointing in and out in turn), " +
                     "Quads (doubling where they get too wide) or Bricks (each ring's cells half a " +
                     "cell on).")]
        public GeoRingPattern RingPattern { get; set; }

        /// <summary>
        /// 0 means the ring spacing comes from the pitch. LatticeSettings passes the raw 0 on, so
        /// the lattice code decides the actual spacing.
        /// </summary>
        [Category(LayoutCat), DisplayName("Ring spacing (mm)"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("Layout", PatternLayout.RingGrid), ShowWhen("UsesLayout"),
         Description("RingGrid: distance between the rings. 0 = the pitch (triangles: their height).")]
        public double RingSpacing { get; set; }

        /// <summary>
        /// A fixed angle added from each ring to the next. With 5°, the fourth ring out is turned
        /// 15° against the first.
        /// </summary>
        [Category(LayoutCat), DisplayName("Twist (°)"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("Layout", PatternLayout.RingGrid), ShowWhen("UsesLayout"),
         Description("RingGrid: each ring turned by this much against the one inside it (spiral arms).")]
        public double RingTwist { get; set; }

        /// <summary>
        /// Passed on to the lattice as it is. The description says a Flat centre is drawn like Cap
        /// in the ring grid.
        /// </summary>
        [Category(LayoutCat), DisplayName("Centre"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("Layout", PatternLayout.RingGrid), ShowWhen("UsesLayout"),
         Description("RingGrid: the middle — Cap (one cell), Point (a fan of triangles); Flat is the " +
                     "same as Cap here.")]
        public GeoRingCentre RingCentre { get; set; }

        /// <summary>
        /// Defaults to on, so a new ring grid fits its rings to the outline unless this is turned
        /// off.
        /// </summary>
        [Category(LayoutCat), DisplayName("Fit to outline"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("Layout", PatternLayout.RingGrid), ShowWhen("UsesLayout"),
         Description("RingGrid: the ring spacing fitted so a ring lies just outside the faces' edge " +
                     "seen from the centre.")]
        public bool RingFit { get; set; } = true;

        /// <summary>
        /// 1 puts no limit on the cell counts. With 6, every ring has a count such as 6, 12, 18 or
        /// 24, and a ring of 20 cells cannot occur.
        /// </summary>
        [Category(LayoutCat), DisplayName("Symmetry"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("Layout", PatternLayout.RingGrid), ShowWhen("UsesLayout"),
         Description("RingGrid: every ring's cell count a multiple of this (1 = free).")]
        public int RingSymmetry { get; set; } = 1;

        /// <summary>
        /// The one ring-grid field that also applies to the triangle grid. It defaults to on, so
        /// the downward triangles turn by 180° unless it is turned off.
        /// </summary>
        [Category(LayoutCat), DisplayName("Turn with cell"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("Layout", PatternLayout.TriangleGrid, PatternLayout.RingGrid), ShowWhen("UsesLayout"),
         Description("TriangleGrid / RingGrid: each shape / body turns with its cell — the downward " +
                     "triangles by 180°, ring cells facing outward. Off: all as set by the shape rotation.")]
        public bool TurnWithCell { get; set; } = true;

        /// <summary>
        /// 0 means automatic. UsesArea hides this field for On model and for generative layouts,
        /// which do not fill an area.
        /// </summary>
        [Category(LayoutCat), DisplayName("Area width (mm)"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("UsesArea"),
         Description("Width of the area the layout fills, around the origin. 0 = automatic " +
                     "(covers the whole face).")]
        public double PatternWidth { get; set; }

        /// <summary>
        /// Read as a pair with the area width. Either one can be 0 (automatic) on its own.
        /// </summary>
        [Category(LayoutCat), DisplayName("Area height (mm)"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("UsesArea"),
         Description("Height of the area the layout fills, around the origin. 0 = automatic " +
                     "(covers the whole face).")]
        public double PatternHeight { get; set; }

        /// <summary>
        /// Has no initializer, so a new object starts at the enum's zero value.
        /// RefreshProperties.All lets the grid show or hide Clearance, Smallest size and Largest
        /// size as soon as the rule changes.
        /// </summary>
        [Category(LayoutCat), DisplayName("Overlaps"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         RefreshProperties(RefreshProperties.All),
         Description("Where two shapes / bodies would overlap (after the size modifiers). " +
                     "Allow: they stay. Remove: the later one is left out. Shrink: the later one " +
                     "shrinks until it keeps the clearance (left out below the smallest size). " +
                     "Grow: as Shrink, then each grows until it meets a neighbour, the margin " +
                     "or a keep-out (up to the largest size) — a packing. Push apart: crowded ones " +
                     "are moved apart, what still overlaps is left out. Generative: an earlier " +
                     "generator in the list wins over a later one.")]
        public OverlapRule Overlap { get; set; }

        /// <summary>
        /// Shown for every rule except Allow (ResolvesOverlaps). It is measured between outlines on
        /// the face, so a pitch of 6 with 4 mm circles already leaves a 2 mm web.
        /// </summary>
        [Category(LayoutCat), DisplayName("Clearance (mm)"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("ResolvesOverlaps"),
         Description("Least gap kept between shapes / bodies (their outlines on the face) by " +
                     "Remove / Shrink — the web between holes.")]
        public double Clearance { get; set; } = 0.5;

        /// <summary>
        /// A percentage of the shape's own size. With a 4 mm circle and 30, a circle that would
        /// shrink below 1.2 mm is left out.
        /// </summary>
        [Category(LayoutCat), DisplayName("Smallest size (%)"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("Overlap", OverlapRule.Shrink, OverlapRule.Grow),
         Description("Shrink: a shape / body that would get smaller than this share of its " +
                     "size is left out.")]
        public double MinShrink { get; set; } = 30;

        /// <summary>
        /// A percentage of the shape's own size. With a 4 mm circle and 250, Grow stops at 10 mm
        /// even where there is more room.
        /// </summary>
        [Category(LayoutCat), DisplayName("Largest size (%)"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("Overlap", OverlapRule.Grow),
         Description("Grow: a shape / body grows up to this share of its size where there is room.")]
        public double MaxGrow { get; set; } = 250;

        /// <summary>
        /// Shown whatever the Overlap rule. With a 4 mm shape and 25, any shape the modifiers bring
        /// below 1 mm is dropped. At 0 nothing is dropped.
        /// </summary>
        [Category(LayoutCat), DisplayName("Hide below (%)"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         Description("A shape / body that the size modifiers (or a generator's taper) make smaller than " +
                     "this share of its size is left out — a halftone ends in nothing instead of specks " +
                     "too small to make. 0 = off.")]
        public double HideBelow { get; set; }

        /// <summary>The lattice settings the triangle and ring grid layouts are built from.</summary>
        internal GeoSettings LatticeSettings() => new GeoSettings
        {
            Lattice = Layout == PatternLayout.RingGrid ? GeoLatticeType.Rings
                                                       : GeoLatticeType.Triangle,
            CellSize = Pitch, Stretch = 1.0, Rotation = 0, OffsetX = 0, OffsetY = 0,
            RingPattern = RingPattern, RingSpacing = RingSpacing, RingTwist = RingTwist,
            RingCentre = RingCentre, RingFit = RingFit, RingSymmetry = RingSymmetry,
        };

        /// <summary>A lattice layout (RingGrid / TriangleGrid).</summary>
        [Browsable(false), XmlIgnore]
        public bool IsLatticeLayout => Layout == PatternLayout.TriangleGrid || Layout == PatternLayout.RingGrid;

        // ===== Path =====

        [Category(PathCat), DisplayName("Count by"),
         Modes(PatternKind.Path),
         RefreshProperties(RefreshProperties.All),
         Description("Spacing: bodies this far apart along the path (fitted so a whole number " +
                     "fits: around a closed chain, between corners, or end to end). " +
                     "Count: this many bodies per chain, evenly.")]
        public PathSpacing PathBy { get; set; }

        /// <summary>
        /// Only counting by spacing shows this. With a fixed count, the bodies are spread evenly
        /// and there is no leftover to place.
        /// </summary>
        [Category(PathCat), DisplayName("Ends"),
         Modes(PatternKind.Path),
         ShowWhen("PathBySpacing"),
         Description("Open chains without corners: a body on both ends (the spacing fitted), " +
                     "the leftover at the end, or the leftover shared between both ends (centred).")]
        public PathEnds PathEnds { get; set; }

        /// <summary>
        /// A distance along the chain. On a closed chain it moves where the first body sits, not
        /// how many fit.
        /// </summary>
        [Category(PathCat), DisplayName("Start inset (mm)"),
         Modes(PatternKind.Path),
         Description("Open chain: the first body this far from the start. " +
                     "Closed chain: where round the first body sits.")]
        public double PathStartInset { get; set; }

        /// <summary>
        /// Applies to open chains only. On a closed chain there is no end to measure from.
        /// </summary>
        [Category(PathCat), DisplayName("End inset (mm)"),
         Modes(PatternKind.Path),
         Description("Open chain: the last body this far from the end.")]
        public double PathEndInset { get; set; }

        /// <summary>
        /// AsReverseButton makes the grid show this flag as a reverse button. Turning it also swaps
        /// which end the ramps and insets count from.
        /// </summary>
        [Category(PathCat), AsReverseButton, DisplayName("Reverse"),
         Modes(PatternKind.Path),
         Description("The chains run the other way (where the ramps start, the insets).")]
        public bool PathReverse { get; set; }

        /// <summary>
        /// Matters only when a Size ramp changes the body sizes along the chain. With equal sizes,
        /// equal gaps and equal centre spacing give the same result.
        /// </summary>
        [Category(PathCat), DisplayName("Constant gap"),
         Modes(PatternKind.Path),
         Description("The gaps between the bodies stay the same when a Size ramp changes them: " +
                     "smaller bodies sit closer. Off: the centres keep the spacing.")]
        public bool PathConstantGap { get; set; }

        /// <summary>
        /// Has the same display name as Axis, but the two are kept apart by Modes: this one applies
        /// to Path only, and Axis to Body only.
        /// </summary>
        [Category(BodyCat), DisplayName("Body axis"),
         Modes(PatternKind.Path),
         Description("Where each body points. Face normal: an edge's first face (a sketch curve: the " +
                     "target's nearest face). Other face: an edge's second face. Bisector: halfway " +
                     "between both faces (a bead on a box edge). Nearest face: the target body's face " +
                     "nearest the point. Sketch plane: a 2D sketch's normal. Model X / Y / Z: all the " +
                     "same way. The body's X runs along the path.")]
        public PathUp PathUp { get; set; }

        /// <summary>
        /// Turns the body axis chosen by Body axis the other way.
        /// </summary>
        [Category(BodyCat), DisplayName("Flip axis"),
         Modes(PatternKind.Path),
         Description("The bodies point the other way.")]
        public bool PathFlipUp { get; set; }

        /// <summary>
        /// Measured on the face, not in a straight line. 0 keeps each body's origin on the curve.
        /// </summary>
        [Category(BodyCat), DisplayName("Inward offset (mm)"),
         Modes(PatternKind.Path),
         Description("Moves every body from the curve across onto the face (an edge's face; a sketch " +
                     "curve: the nearest face), measured on the face — a row a few mm in from a rim. " +
                     "0 = on the curve (e.g. scallops cut along an edge).")]
        public double PathInward { get; set; }

        /// <summary>The settings of one edge item (created on demand when asked to).</summary>
        public PathEdge PathEdgeOf(int item, bool create)
        {
            // Linear search over PathEdges that returns the first entry with this item.
            // PathParameters, in contrast, keeps the last entry when an item appears twice.
            var e = PathEdges.FirstOrDefault(x => x.Item == item);
            // Without create, an unknown item gives null. With create, a fresh entry holding only
            // the item number is added to PathEdges, so later edits to it are stored.
            if (e == null && create) PathEdges.Add(e = new PathEdge { Item = item });
            // Callers asking without create must allow for null.
            return e;
        }

        /// <summary>
        /// A missing entry gives null, and null is not equal to true, so items never edited count
        /// as not skipped.
        /// </summary>
        public bool PathSkipped(int item) => PathEdgeOf(item, false)?.Skip == true;

        /// <summary>
        /// An opaque reference kept as bytes. The XML serializer writes a byte array as base64
        /// text.
        /// </summary>
        [Browsable(false)]
        public byte[] PathTargetRef { get; set; }

        /// <summary>The body's length along its axis: the custom body's extent, else the size.</summary>
        public double BodyLengthAlong()
        {
            // The size stands in for the length for every built-in body. It also does so for a
            // custom body whose footprint is missing or shorter than one X, Y pair.
            if (Body != BodyType.Custom || CustomFootprint == null || CustomFootprint.Length < 2)
                return Size;
            // Takes the X values at the even indices and returns the largest minus the smallest.
            // For [-2,0, 3,1, 1,-1] the X values are -2, 3 and 1, which gives 5. Integer division
            // ignores a trailing odd value.
            return Enumerable.Range(0, CustomFootprint.Length / 2)
                             .Max(i => CustomFootprint[2 * i])
                 - Enumerable.Range(0, CustomFootprint.Length / 2)
                             .Min(i => CustomFootprint[2 * i]);
        }

        /// <summary>The path parameters for the path feature: the count / spacing rule, the insets,
        /// the corner rule, the ramps, the per-edge settings and the shape limit.</summary>
        public PathParams PathParameters() => new PathParams
        {
            By = PathBy, Spacing = PathPitch, Count = PathCount, Ends = PathEnds,
            StartInset = PathStartInset, EndInset = PathEndInset, Joints = PathJoints,
            CornerAngle = PathCornerAngle, Reverse = PathReverse, ConstantGap = PathConstantGap,
            BodyLength = BodyLengthAlong(), Ramps = PathRamps,
            // the last settings of an edge win (an edge doubled in the list)
            Edges = PathEdges.GroupBy(e => e.Item).ToDictionary(g => g.Key, g => g.Last()),
            MaxPoints = MaxShapes,
        };

        // ===== Shape =====

        [Category(ShapeCat), DisplayName("Shape"),
         Modes(PatternKind.Pattern),
         RefreshProperties(RefreshProperties.All),
         Description("Outline drawn at every pattern position. " +
                     "Point: one sketch point per position. " +
                     "Cell: the layout's own cell, inset (a grille; Spiral: sunflower cells). " +
                     "Custom: the curves of a 2D sketch of this part (pick it below).")]
        public ShapeType Shape { get; set; }

        /// <summary>Side count of a Polygon (at least 3).</summary>
        [Category(ShapeCat), DisplayName("Polygon sides"),
         Modes(PatternKind.Pattern),
         ShowWhen("UsesSides"),
         Description("Only for Polygon.")]
        public int PolygonSides
        {
            // Returns the stored count as it is. The setter is where the lower bound is kept.
            get => _polygonSides;
            // Clamps instead of throwing, so a grid entry of 2 or less, or an XML file with 0,
            // becomes 3. BodySides writes through here as well.
            set => _polygonSides = System.Math.Max(3, value);
        }

        /// <summary>Rotation of each shape about its own centre.</summary>
        [Category(ShapeCat), DisplayName("Shape rotation (°)"),
         Modes(PatternKind.Pattern),
         Description("Rotation of each individual shape around its own centre.")]
        public double ShapeRotation { get; set; }

        /// <summary>
        /// Shown only for Circle, Polygon, Slot and Custom in the Pattern kind
        /// (CanHaveSecondShape). All the other Second... fields hang on TwoShapes, which is true
        /// only when this is not None.
        /// </summary>
        [Category(ShapeCat), DisplayName("Second shape"),
         Modes(PatternKind.Pattern),
         RefreshProperties(RefreshProperties.All),
         ShowWhen("CanHaveSecondShape"),
         Description("None: one shape. " +
                     "Circle / Polygon / Slot: a second shape for the same layout — every position " +
                     "takes a blend of the two (Morph: circles turning into squares across the faces) " +
                     "or one of them (Pick: a mix), by the Mix amount and the modifiers whose Affects " +
                     "is Mix. For the shapes Circle, Polygon, Slot and Custom.")]
        public SecondShapeType SecondShape { get; set; }

        /// <summary>Side count of the second shape, when it is a polygon.</summary>
        [Category(ShapeCat), DisplayName("Second sides"),
         Modes(PatternKind.Pattern),
         ShowWhen("SecondIsPolygon"),
         Description("The second shape as a polygon: its sides.")]
        public int SecondSides
        {
            // Returns the stored second-shape side count as it is.
            get => _secondSides;
            // Clamped to at least 3 like PolygonSides. The backing field starts at 4, so a new
            // second polygon is a square.
            set => _secondSides = System.Math.Max(3, value);
        }

        /// <summary>The second shape's turn about its own centre.</summary>
        [Category(ShapeCat), DisplayName("Second rotation (°)"),
         Modes(PatternKind.Pattern),
         ShowWhen("TwoShapes"),
         Description("The second shape turned around its own centre (a square at 45° stands on a corner).")]
        public double SecondRotation { get; set; }

        /// <summary>
        /// Picks between blending (Morph) and picking one shape or the other (Pick). Mix amount
        /// supplies the value that both use.
        /// </summary>
        [Category(ShapeCat), DisplayName("Mix"),
         Modes(PatternKind.Pattern),
         ShowWhen("TwoShapes"),
         Description("Morph: each shape is a blend of the two by the Mix value at its place (50 % = " +
                     "half way between a circle and a square). " +
                     "Pick: each shape is one or the other; the Mix value is the share of the second " +
                     "shape there, spread evenly.")]
        public ShapeMix ShapeMixing { get; set; }

        /// <summary>The Mix value: the blend for Morph (0 = the first shape, 100 = the second), the
        /// share of the second shape for Pick (30 = 30 %, evenly spread).</summary>
        [Category(ShapeCat), DisplayName("Mix amount (%)"),
         Modes(PatternKind.Pattern),
         ShowWhen("TwoShapes"),
         Description("0 = the first shape everywhere, 100 = the second. Modifiers with Affects = Mix " +
                     "add to it where they act (a gradient from 0 to 100: the first shape at one side, " +
                     "the second at the other).")]
        public double MixAmount { get; set; }

        /// <summary>This pattern's shapes can take a second shape (circle, polygon, slot or custom).</summary>
        [Browsable(false), XmlIgnore]
        public bool CanHaveSecondShape => Kind == PatternKind.Pattern
            && (Shape == ShapeType.Circle || Shape == ShapeType.Polygon
                || Shape == ShapeType.Slot || Shape == ShapeType.Custom);

        /// <summary>A second shape is picked.</summary>
        [Browsable(false), XmlIgnore]
        public bool TwoShapes => CanHaveSecondShape && SecondShape != SecondShapeType.None;

        /// <summary>The second shape is a polygon.</summary>
        [Browsable(false), XmlIgnore]
        public bool SecondIsPolygon => TwoShapes && SecondShape == SecondShapeType.Polygon;

        /// <summary>The second shape is a slot.</summary>
        [Browsable(false), XmlIgnore]
        public bool SecondIsSlot => TwoShapes && SecondShape == SecondShapeType.Slot;

        // ===== Body (generated at each point when Kind = Body) =====

        // XmlIgnore: the same setting as Size under Shape
        [Category(BodyCat), DisplayName("Size (mm)"), XmlIgnore,
         Modes(PatternKind.Body, PatternKind.Path),
         ShowWhen("BodyUsesSize"), ShowWhen("MakesBodies"),
         Description("Sphere / cylinder / cone diameter, box width, pyramid / prism circumscribed diameter.")]
        public double BodySize { get => Size; set => Size = value; }

        // XmlIgnore: the same setting as Polygon sides under Shape
        [Category(BodyCat), DisplayName("Sides"), XmlIgnore,
         Modes(PatternKind.Body, PatternKind.Path),
         ShowWhen("Body", BodyType.Pyramid, BodyType.Prism),
         ShowWhen("MakesBodies"),
         MinValue(3),
         Description("Pyramid, Prism: number of sides (3 or more; a prism with 6 is an extruded hexagon).")]
        public int BodySides { get => PolygonSides; set => PolygonSides = value; }

        // XmlIgnore: the same setting as Shape rotation under Shape
        [Category(BodyCat), DisplayName("Body rotation (°)"),
         Modes(PatternKind.Body, PatternKind.Path),
         XmlIgnore, ShowWhen("MakesBodies"),
         Description("Rotation of each body about its own axis.")]
        public double BodyRotation { get => ShapeRotation; set => ShapeRotation = value; }

        /// <summary>Reference of the body for Body = Custom.</summary>
        [Browsable(false)]
        public byte[] CustomBodyRef { get; set; }

        /// <summary>The custom body's footprint (X, Y pairs), or null.</summary>
        [Browsable(false)]
        public double[] CustomFootprint { get; set; }

        /// <summary>
        /// 0 means the size is used instead. BodyHeightOrSize gives this fallback, so a 4 mm
        /// cylinder with height 0 is 4 mm tall.
        /// </summary>
        [Category(BodyCat), DisplayName("Body height (mm)"),
         Modes(PatternKind.Body, PatternKind.Path),
         ShowWhen("Body", BodyType.Box, BodyType.Cylinder, BodyType.Cone, BodyType.Pyramid, BodyType.Prism),
         ShowWhen("MakesBodies"),
         Description("Box, Cylinder, Cone, Pyramid, Prism: height along the body axis. 0 = same as Size.")]
        public double BodyHeight { get; set; }

        /// <summary>
        /// 0 gives a point, so a cone or pyramid ends sharp unless a top size is set.
        /// </summary>
        [Category(BodyCat), DisplayName("Top size (mm)"),
         Modes(PatternKind.Body, PatternKind.Path),
         ShowWhen("Body", BodyType.Cone, BodyType.Pyramid),
         ShowWhen("MakesBodies"),
         Description("Cone, Pyramid: diameter (size) at the top. 0 = pointed.")]
        public double BodyTopSize { get; set; }

        /// <summary>
        /// Offset modifiers add to this value. The Offset target is offered only when HasBody is
        /// true, which also covers the Body kind.
        /// </summary>
        [Category(BodyCat), DisplayName("Normal offset (mm)"),
         Modes(PatternKind.Body, PatternKind.Path),
         Description("Moves every body along its axis, outward positive (Offset modifiers add to it). " +
                     "Sphere: its centre; other bodies: their base. Negative sinks bodies into the face.")]
        public double BodyOffset { get; set; }

        /// <summary>
        /// Hidden when PullOn is true, because then the pull direction sets the body axis. The
        /// stored choice is kept and comes back when the pull is turned off.
        /// </summary>
        [Category(BodyCat), DisplayName("Body axis"),
         Modes(PatternKind.Body),
         ShowWhen("ShowsAxis"),
         Description("SurfaceNormal: each body stands on the face. Model X/Y/Z: all bodies point the same way " +
                     "(towards the side the face looks at). For a mould use the Pull direction group instead: " +
                     "planes, a draft angle, a check.")]
        public BodyAxis Axis { get; set; }

        /// <summary>
        /// ToXml fills this in for the Sketch kind from MapsSketch before it writes, and FromXml
        /// reads it only for files older than version 4. It is not edited anywhere else in this
        /// class.
        /// </summary>
        [Browsable(false)]
        public SketchSource SketchFrom { get; set; }   // settings model, hidden

        // ===== Lines (sketch input; stroke rendering) =====

        [Category(LinesCat), DisplayName("Line width (mm)"),
         Modes(PatternKind.Pattern, PatternKind.Sketch),
         RefreshProperties(RefreshProperties.All),
         Description("Open curves — a sketch's single lines, waves, flow lines, spirals, contour lines — " +
                     "become bands of this width on the faces: closed shapes that Emboss, Deboss and " +
                     "Split line take (ribs, grooves), or their outlines in a 3D sketch. Crossing lines " +
                     "are one shape. 0 = off: open curves stay curves (left out of Emboss / Deboss).")]
        public double StrokeWidth { get; set; }

        /// <summary>
        /// Shown only while Strokes is true, that is, with an outline and a line width above 0.0001
        /// mm.
        /// </summary>
        [Category(LinesCat), DisplayName("Closed curves"), ShowWhen("Strokes"),
         Modes(PatternKind.Pattern, PatternKind.Sketch),
         Description("As shapes: a closed curve stays a shape (its inside is raised / cut). " +
                     "As lines: it gets the line width like the open ones — a ring instead of a disc, " +
                     "outlined letters, honeycomb lines from hexagons.")]
        public ClosedCurves StrokeClosed { get; set; }

        /// <summary>
        /// Applies only to open curves, because a closed curve has no ends.
        /// </summary>
        [Category(LinesCat), DisplayName("Line ends"), ShowWhen("Strokes"),
         Modes(PatternKind.Pattern, PatternKind.Sketch),
         Description("Round: a half circle at each end. Square: the line goes on by half its width. " +
                     "Flat: cut off at the curve's end.")]
        public StrokeEnds StrokeEnds { get; set; }

        /// <summary>
        /// Passed to StrokeStyle with the other line settings.
        /// </summary>
        [Category(LinesCat), DisplayName("Line corners"), ShowWhen("Strokes"),
         Modes(PatternKind.Pattern, PatternKind.Sketch),
         Description("Round or Sharp (mitred; a very pointed corner is cut off).")]
        public StrokeCorners StrokeCorners { get; set; }

        /// <summary>
        /// RefreshProperties.All lets the three taper fields below appear as soon as this is no
        /// longer None (StrokeTapers).
        /// </summary>
        [Category(LinesCat), DisplayName("Taper"), ShowWhen("Strokes"),
         Modes(PatternKind.Pattern, PatternKind.Sketch),
         RefreshProperties(RefreshProperties.All),
         Description("Open curves get narrower towards their Start, their End or Both ends " +
                     "(rays ending in points, leaf-shaped strokes).")]
        public StrokeTaper StrokeTaper { get; set; }

        /// <summary>
        /// Read only when StrokeTapers is true. Otherwise it is stored but has no effect.
        /// </summary>
        [Category(LinesCat), DisplayName("Taper shape"), ShowWhen("StrokeTapers"),
         Modes(PatternKind.Pattern, PatternKind.Sketch),
         Description("Leaf: curved sides that run into the full width without a kink. " +
                     "Wedge: straight sides.")]
        public StrokeTaperShape StrokeTaperShape { get; set; }

        /// <summary>
        /// A percentage of each curve's length, defaulting to 100. For a 20 mm line tapering at
        /// both ends, each taper is at most 10 mm, because each end gets at most half the line.
        /// </summary>
        [Category(LinesCat), DisplayName("Taper length (%)"),
         Modes(PatternKind.Pattern, PatternKind.Sketch),
         ShowWhen("StrokeTapers"),
         Description("How much of each curve's length the taper takes (100 = all of it; " +
                     "Both ends: each end at most half).")]
        public double StrokeTaperLength { get; set; } = 100;

        /// <summary>
        /// A percentage of the line width. With a 2 mm line, 25 gives 0.5 mm tips. 0 gives a point,
        /// which is still built 0.05 mm wide.
        /// </summary>
        [Category(LinesCat), DisplayName("Tip width (%)"),
         Modes(PatternKind.Pattern, PatternKind.Sketch),
         ShowWhen("StrokeTapers"),
         Description("The width at a tapered end as a share of the line width " +
                     "(0 = a point: it ends 0.05 mm wide).")]
        public double StrokeTipWidth { get; set; }

        /// <summary>The whole line treatment as one rendering setting.</summary>
        public StrokeStyle StrokeStyle() => new StrokeStyle
        {
            Width = StrokeWidth, Ends = StrokeEnds, Corners = StrokeCorners, Taper = StrokeTaper,
            TaperShape = StrokeTaperShape, TaperLength = StrokeTaperLength, TipWidth = StrokeTipWidth,
        };

        // ===== Mapping =====

        [Category(MappingCat), DisplayName("Mapping"),
         Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         RefreshProperties(RefreshProperties.All),
         AlsoValues("OnModel"),
         Description("UV: follows the faces' own parameters (cylinders, wraps; one face, or faces that " +
                     "continue each other). " +
                     "Flatten: unfolds the face(s) into the plane, near true size everywhere, works across " +
                     "several connected faces. " +
                     "Projection: projects a flat pattern onto the face(s), like a decal. " +
                     "Cylindrical: unrolls the face(s) around their axis (vases, bottles, tubes), seamless " +
                     "all the way around; the axis is found from the faces (model X / Y / Z when it is " +
                     "close to one). " +
                     "On model: no mapping at all — the shapes are laid over the faces themselves at the " +
                     "Pitch (spheres, closed blobs, doubly curved faces: no seam, no pole, no stretch), " +
                     "evenly all over or in rows around an axis (its own Layout); the other layouts, " +
                     "Placement, Orientation and Mirror do not apply and are hidden.")]
        public MappingMode Mode { get; set; }

        /// <summary>
        /// Hidden for Cylindrical and On model (UsesOrientation). The stored value is kept for a
        /// later switch back.
        /// </summary>
        [Category(MappingCat), DisplayName("Orientation"),
         Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         ShowWhen("UsesOrientation"),
         Description("How the faces lie in the editor: UpY / UpZ / UpX = that model axis points up " +
                     "(the faces seen from outside), LongestHorizontal = the longest extent runs " +
                     "left–right, FaceU = as the face's own U direction runs (how files made before " +
                     "this option are shown). " +
                     "Not for Cylindrical: around an axis the faces stand upright already.")]
        public MappingOrientation Orientation { get; set; }

        /// <summary>
        /// Hidden only for On model. A Cylindrical mapping can still be mirrored.
        /// </summary>
        [Category(MappingCat), DisplayName("Mirror"),
         Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         ShowWhen("UsesMirror"),
         Description("Flips the layout left–right on the faces. Use it when text or shapes come out " +
                     "mirrored (on a surface body the side counted as outside is the face's own normal, " +
                     "which can point inward) or to read them from the other side, e.g. inside a cup.")]
        public bool Mirror { get; set; }

        /// <summary>
        /// Applies only to Cylindrical mapping. The number of shapes around stays the same either
        /// way; only how they are spread along the section changes.
        /// </summary>
        [Category(MappingCat), DisplayName("Even spacing around"),
         Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         ShowWhen("Mode", MappingMode.Cylindrical),
         Description("Cylindrical only: spaced evenly along the section at every height — for oval or " +
                     "flattened bottles. Off: by the angle around the axis, so shapes come out squeezed " +
                     "where the wall is near the axis and stretched where it is far. The count around " +
                     "stays the same at every height either way.")]
        public bool EvenAround { get; set; }

        /// <summary>
        /// This field and the three after it are not stored, so Clone, which goes through ToXml and
        /// FromXml, does not carry them to the copy.
        /// </summary>
        [Browsable(false), XmlIgnore]
        public double CutTurnDeg { get; set; }  // internal, not stored

        [Browsable(false), XmlIgnore]
        public bool TrueLengths { get; set; }  // internal, not stored

        [Browsable(false), XmlIgnore]
        public bool ExactUp { get; set; }  // internal, not stored

        [Browsable(false), XmlIgnore]
        public bool ExactEdges { get; set; }  // internal, not stored

        /// <summary>
        /// Like Size follows radius, it applies only to Cylindrical mapping. Turning it on also
        /// makes Size follows radius available for Voronoi.
        /// </summary>
        [Category(MappingCat), DisplayName("Keep shapes"),
         Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         ShowWhen("Mode", MappingMode.Cylindrical),
         Description("Cylindrical only: shapes keep their proportions at every height. Off: a narrower " +
                     "part (a vase's neck) squeezes shapes sideways and a sloping wall stretches them " +
                     "along it. On: both directions are scaled alike, so shapes only get smaller where " +
                     "the faces get narrower (the rows closer too). True size at mid height; the count " +
                     "around stays the same — except Voronoi, whose cells can keep one size (Size " +
                     "follows radius).")]
        public bool KeepShapes { get; set; }

        // ===== Placement =====

        [Category(Placement), DisplayName("Offset X (mm)"),
         Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         ShowWhen("UsesPlacement"),
         Description("Moves the pattern (or the sketch) along the canvas X. Drag in the canvas.")]
        public double OffsetX { get; set; }

        /// <summary>
        /// Shown and hidden with Offset X through UsesPlacement. LineFamilies adds both offsets
        /// into each family's reference line.
        /// </summary>
        [Category(Placement), DisplayName("Offset Y (mm)"),
         Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         ShowWhen("UsesPlacement"),
         Description("Moves the pattern (or the sketch) along the canvas Y. Drag in the canvas.")]
        public double OffsetY { get; set; }

        /// <summary>
        /// Stored in degrees. LineFamilies turns it into radians and rotates every family direction
        /// by it.
        /// </summary>
        [Category(Placement), DisplayName("Rotation (°)"),
         Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         ShowWhen("UsesPlacement"), PictureLabel(PagePicture.Angle),
         Description("Rotates the whole pattern (or the sketch) about the canvas origin. " +
                     "Ctrl + mouse wheel in the canvas.")]
        public double Rotation { get; set; }

        // ===== Shared =====

        [Category(MappingCat), DisplayName("Projection direction"),
         Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         ShowWhen("Mode", MappingMode.Projection),
         Description("Projection only: the direction the faces are seen from (the pattern lies on a " +
                     "plane across it). " +
                     "FaceNormal = the faces' normal at their centre; " +
                     "ModelX / Y / Z = along that axis, seen from its + side; " +
                     "Custom plane = along the normal of a reference plane or planar face picked in " +
                     "the box below.")]
        public ProjectionDirection Direction { get; set; }

        /// <summary>
        /// Hidden for FaceNormal, because that direction comes from the faces and not from an axis
        /// that could be turned round.
        /// </summary>
        [Category(MappingCat), AsReverseButton, DisplayName("Reverse direction"),
         Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         ShowWhen("Mode", MappingMode.Projection),
         ShowWhen("Direction", ProjectionDirection.ModelX, ProjectionDirection.ModelY,
                  ProjectionDirection.ModelZ, ProjectionDirection.CustomPlane),
         Description("Projection: seen from the other side (the faces on the far side are hit first).")]
        public bool ReverseDirection { get; set; }

        /// <summary>
        /// This component and the two below hold the normal of a planar face picked for a
        /// custom-plane projection. They are stored with the feature because, as the Plane
        /// description says, a face's direction is kept as it was when picked.
        /// </summary>
        [Browsable(false)]
        public double PlaneNormalX { get; set; }

        [Browsable(false)]
        public double PlaneNormalY { get; set; }

        [Browsable(false)]
        public double PlaneNormalZ { get; set; }

        // ===== Edges =====

        [Category(BorderCat), DisplayName("At the border"),
         Modes(PatternKind.Pattern),
         ShowWhen("HasOutline"),
         Description("Drop: shapes that reach into the margin or leave the face are removed. " +
                     "Trim: they are cut off at the margin.")]
        public BorderMode AtBorder { get; set; }

        /// <summary>The effective border behaviour: a body pattern always Drops, a sketch pattern
        /// always Trims; otherwise At the border decides.</summary>
        [Browsable(false), XmlIgnore]
        public BorderMode Border => Kind == PatternKind.Body ? BorderMode.Drop
            : Kind == PatternKind.Sketch ? BorderMode.Trim : AtBorder;

        /// <summary>
        /// Only 3D sketch keeps the outlines as curves (WritesCurves). Every other choice makes
        /// MakesRelief true, and Split line also makes SplitsFaces true, which hides the height.
        /// </summary>
        [Category(Output), DisplayName("Output"),
         Modes(PatternKind.Pattern, PatternKind.Sketch),
         RefreshProperties(RefreshProperties.All), ShowWhen("HasOutline"),
         Description("3D sketch: the shapes' curves in a 3D sketch. " +
                     "Emboss: the closed shapes raised from the faces by the height (a Pattern Emboss " +
                     "feature, following the surface). " +
                     "Deboss: cut into them by the depth — deeper than the wall gives holes (a Pattern " +
                     "Deboss feature). " +
                     "Split line: the faces split along the shapes, each shape its own face " +
                     "(a Pattern Split feature — for appearances, draft, offsets …). " +
                     "Open curves (cut at the margin) are left out of these; a letter's counter stays " +
                     "free. Shape = Point: always sketch points in a 3D sketch.")]
        public ShapeOutput ShapesTo { get; set; }

        /// <summary>
        /// Shown only while the relief has a height and no pull direction is on (ShowsWalls). A
        /// pull direction makes the walls straight whatever is stored here.
        /// </summary>
        [Category(Output), DisplayName("Walls"),
         Modes(PatternKind.Pattern, PatternKind.Sketch),
         ShowWhen("ShowsWalls"),
         Description("Straight: every shape's walls run along one direction, the faces' normal at the " +
                     "shape's middle — as a milled pocket or a moulded stud has them; the floor of a " +
                     "Deboss and the top of an Emboss still follow the faces. Much faster with many " +
                     "shapes, and nothing is left out at a seam. A shape that spans too much of the " +
                     "faces' curvature for one direction (a rib around a bottle) is built the other way " +
                     "by itself. " +
                     "Follow surface: the walls stand perpendicular to the faces all along the outline " +
                     "(slower; free-form wall faces).")]
        public ReliefWalls Walls { get; set; }

        /// <summary>A warning for many shapes with follow-surface walls, or null.</summary>
        public string SlowWallsNote(int shapes)
        {
            // Returns null when no walls are built, when a pull direction makes them straight
            // anyway, when Straight is chosen, or when there are fewer shapes than SlowWallsFrom.
            // With 120 follow-surface shapes it returns the warning text with 120 in it.
            if (!UsesWalls || UsePull || Walls == ReliefWalls.Parallel || shapes < SlowWallsFrom)
                return null;
            // The count is put into the message through the {0} placeholder.
            return string.Format("{0} shapes with Walls = Follow surface: the build can take minutes " +
                                 "(Esc cancels). Walls = Straight is much faster.", shapes);
        }

        /// <summary>Walls are only built when the mapped shapes are raised or cut into the faces.</summary>
        [Browsable(false), XmlIgnore]
        public bool UsesWalls => UsesReliefHeight;

        /// <summary>The straight walls (Straight, or always with a pull direction).</summary>
        [Browsable(false), XmlIgnore]
        public bool ParallelWalls => UsesWalls && (Walls == ReliefWalls.Parallel || UsePull);

        /// <summary>The walls can be chosen (a pull direction fixes Straight).</summary>
        [Browsable(false), XmlIgnore]
        public bool ShowsWalls => UsesWalls && !UsePull;

        /// <summary>
        /// Static, so it is shared by every settings object and is not written to XML. Changing it
        /// affects SkinKind for all patterns at once.
        /// </summary>
        public static bool SkinAlongPulls = true;

        /// <summary>The relief is straight-walled (Straight, or a pull direction when SkinAlongPulls).</summary>
        [Browsable(false), XmlIgnore]
        public bool SkinKind => MakesRelief && !SplitsFaces && ParallelWalls && (!PullOn || SkinAlongPulls);

        /// <summary>
        /// GroupToggle makes this flag head its category. While OffersPull is false the stored
        /// value stays in the file but has no effect, because PullOn also requires OffersPull.
        /// </summary>
        [Category(PullCat), GroupToggle, DisplayName("Along a pull direction"),
         Modes(PatternKind.Pattern, PatternKind.Sketch, PatternKind.Body),
         RefreshProperties(RefreshProperties.All), ShowWhen("OffersPull"),
         Description("For moulded parts: every shape's walls — in Body mode every body's axis — run along a " +
                     "pull direction of the mould instead of the faces' normal, so the shape leaves the tool. " +
                     "Pick one or more reference planes below — a plane's normal is the direction, both " +
                     "ways (the two mould halves). With several planes a shape takes the first plane in the " +
                     "box its faces look along within 45°, else the one they look along most. A shape or " +
                     "body that cannot leave along any of them is left out and listed with its reason in " +
                     "the Task Pane.")]
        public bool UsePull { get; set; }

        /// <summary>
        /// Shown only while PullOn is true. 0 keeps the walls parallel to the pull direction.
        /// </summary>
        [Category(PullCat), DisplayName("Draft angle (°)"), ShowWhen("PullOn"),
         Modes(PatternKind.Pattern, PatternKind.Sketch, PatternKind.Body),
         Description("The walls lean by this angle against the pull direction: a pocket gets wider towards " +
                     "its opening, a raised shape narrower towards its top. The shape keeps its size where " +
                     "it meets the faces. " +
                     "Bodies: a cylinder becomes a cone, a box / prism a pyramid stump of this angle (its size " +
                     "as set at its base); a cone / pyramid gets at least this angle. " +
                     "0 = straight along the pull; 1 – 3° is usual for moulded parts.")]
        public double DraftAngle { get; set; }

        /// <summary>
        /// RefreshProperties.All matters here because LeavesOut depends on this value, and
        /// LeavesOut decides whether the two left-out options below are shown.
        /// </summary>
        [Category(PullCat), DisplayName("Not demouldable"), ShowWhen("PullOn"),
         Modes(PatternKind.Pattern, PatternKind.Sketch, PatternKind.Body),
         RefreshProperties(RefreshProperties.All),
         Description("What happens to a shape that cannot leave the mould along any pull direction. " +
                     "Leave out: it is not built — the Task Pane lists it with its reason and what " +
                     "would help, red marks show where; model those by hand. " +
                     "Build anyway: it is built along the direction that comes nearest and listed all " +
                     "the same (to look at, not to mould).")]
        public UnfitShapes Unfit { get; set; }

        /// <summary>
        /// Offered only for reliefs with walls along a pull direction (PullOnRelief).
        /// TrimsAtParting is true only when Trim is chosen here.
        /// </summary>
        [Category(PullCat), DisplayName("Across the parting line"), ShowWhen("PullOnRelief"),
         Modes(PatternKind.Pattern, PatternKind.Sketch),
         Description("A shape that lies across a parting line (part of it looks along a pull direction, " +
                     "part of it does not — a rib around a bottle). " +
                     "Leave out: the whole shape is left out and listed. " +
                     "Trim there: it is cut where the faces stop looking along a direction and built in " +
                     "parts, each along its direction; a strip along the parting line stays free.")]
        public PartingShapes AtParting { get; set; }

        /// <summary>A relief with walls along a pull direction.</summary>
        [Browsable(false), XmlIgnore]
        public bool PullOnRelief => UsesWalls && UsePull;

        /// <summary>Shapes straddling a parting line are trimmed there (and built in parts, each along
        /// its own direction).</summary>
        [Browsable(false), XmlIgnore]
        public bool TrimsAtParting => PullOnRelief && AtParting == PartingShapes.Trim;

        /// <summary>
        /// Depends on LeavesOut, so it is shown for bodies too. The split-line option below needs a
        /// relief with walls.
        /// </summary>
        [Category(PullCat), DisplayName("Sketch what is left out"),
         Modes(PatternKind.Pattern, PatternKind.Sketch, PatternKind.Body),
         ShowWhen("LeavesOut"),
         Description("At OK the outlines of everything that was left out are written into a 3D sketch " +
                     "after the feature (named after it, '… left out') — where they lie on the faces, " +
                     "to model those by hand. It is written again at every OK of the feature; a rebuild " +
                     "alone does not change it. Off: nothing is written (the report and the red marks " +
                     "still say what was left out).")]
        public bool SketchLeftOut { get; set; }

        /// <summary>
        /// Depends on LeavesOutOfRelief, which needs both Leave out and walls. A body pattern never
        /// shows it.
        /// </summary>
        [Category(PullCat), DisplayName("Split lines for what is left out"), ShowWhen("LeavesOutOfRelief"),
         Modes(PatternKind.Pattern, PatternKind.Sketch),
         Description("The faces are split along the outlines of every shape that was left out — each " +
                     "such shape its own face on the finished relief, to model it by hand from there " +
                     "(a cut with draft, an offset, a move). Part of the feature: it follows every rebuild.")]
        public bool SplitLeftOut { get; set; }

        /// <summary>Shapes are left out of a relief with walls.</summary>
        [Browsable(false), XmlIgnore]
        public bool LeavesOutOfRelief => LeavesOut && UsesWalls;

        /// <summary>Shapes that cannot be demoulded (pull + Leave out) are left out.</summary>
        [Browsable(false), XmlIgnore]
        public bool LeavesOut => PullOn && Unfit == UnfitShapes.LeaveOut;

        /// <summary>The pull direction applies: a relief with walls, or a body mapping (the axis).</summary>
        [Browsable(false), XmlIgnore]
        public bool OffersPull => UsesWalls || Kind == PatternKind.Body;

        /// <summary>
        /// UsePull counts only where a pull direction has a meaning: reliefs with walls, or the
        /// Body kind.
        /// </summary>
        [Browsable(false), XmlIgnore]
        public bool PullOn => OffersPull && UsePull;

        /// <summary>The body axis choice: only when no pull direction drives it.</summary>
        [Browsable(false), XmlIgnore]
        public bool ShowsAxis => !PullOn;

        /// <summary>
        /// Shown only while WritesCurves is true. Any relief output or a point shape hides it.
        /// </summary>
        [Category(Output), DisplayName("Curve type"),
         Modes(PatternKind.Pattern, PatternKind.Sketch),
         ShowWhen("WritesCurves"),
         Description("Spline: smooth curves that follow the surface. Polyline: straight lines between samples.")]
        public CurveType CurveType { get; set; }

        // ===== Path output (Kind = Path) =====

        [Category(Output), DisplayName("Output"),
         Modes(PatternKind.Path),
         RefreshProperties(RefreshProperties.All),
         Description("Bodies: solid bodies along the path (the Pattern Path feature). " +
                     "3D sketch points: a sketch point at every position (where a body's origin would " +
                     "be, offsets included) in the open 3D sketch or a new one — e.g. for Hole Wizard " +
                     "holes. Selecting that 3D sketch and starting Pattern Mapper opens the run again.")]
        public PathOutput PathTo { get; set; }

        /// <summary>
        /// Shown for the Body kind and for paths that make bodies. A path that puts out sketch
        /// points hides it through MakesBodies.
        /// </summary>
        [Category(Output), DisplayName("Combine"),
         Modes(PatternKind.Body, PatternKind.Path),
         ShowWhen("MakesBodies"),
         Description("Add: united with the face's body (bumps). " +
                     "Cut: subtracted (dimples, pockets). " +
                     "Separate bodies: new solid bodies. " +
                     "On a surface body: Cut (holes) or Separate bodies; Add needs a solid.")]
        public BodyCombine Combine { get; set; }

        /// <summary>The area each pitch² of this pattern covers (layout cell relative to pitch).</summary>
        public double CellAreaPerPitch2()
        {
            // Goes through RowStep, so an exact row spacing on a square or staggered grid changes
            // the area. On other layouts the row step is just the pitch.
            double rowStep = RowStep;
            switch (Layout)
            {
                // The cell is pitch by row step, divided by pitch squared. A pitch of 6 with rows
                // 3 apart gives 0.5.
                case PatternLayout.SquareGrid: return 1 * rowStep / System.Math.Max(1e-9, Pitch);
                // The same rectangle as the square grid. The shift moves the rows but does not
                // change the cell area.
                case PatternLayout.Staggered: return rowStep / System.Math.Max(1e-9, Pitch);
                // A hexagonal cell covers √3/2 pitch² (about 0.866 at any pitch).
                case PatternLayout.HexGrid:    return Math.Sqrt(3.0) / 2.0;
                // Voronoi starts from a hex grid, so it takes the hex figure.
                case PatternLayout.Voronoi:    return Math.Sqrt(3.0) / 2.0;
                // A triangle of side s has area s²·√3/4, so per pitch² this is about 0.433.
                case PatternLayout.TriangleGrid: return Math.Sqrt(3.0) / 4.0;   // (s√3/4) / s²
                // no analytic figure: an estimate
                case PatternLayout.Random:     return 1.27;
                // 0 means no area figure. Callers that divide by this value must check for 0
                // first.
                case PatternLayout.Generative: return 0.0;   // the generators define their own points
                // Rings, Sunflower, the ring grid and any other layout are counted as one pitch²
                // per shape.
                default:                       return 1.0;
            }
        }

        /// <summary>
        /// Has no field of its own: reads and writes go to PreviewChoice.Mode, and it is XmlIgnore,
        /// so the choice is not saved with the feature.
        /// </summary>
        [Browsable(false), XmlIgnore]
        public PreviewMode Preview { get => PreviewChoice.Mode; set => PreviewChoice.Mode = value; }

        // ===== Keep-out zones =====

        /// <summary>The zones that take shapes out: the enabled keep-outs and the zones of the
        /// modifiers targeting KeepOut.</summary>
        public List<KeepOutZone> KeepOutZones()
        {
            // Plain keep-outs come first, filtered to the enabled ones. After FromXml this list is
            // empty, because its zones have been moved into modifiers.
            var list = KeepOuts.Where(z => z.Enabled).ToList();
            // Adds the zones of KeepOut modifiers. ModifierStack.Zones chooses which of them give
            // a zone.
            list.AddRange(ModifierStack.Zones(Modifiers,
                m => m.Target == ModifierTarget.KeepOut));
            // A new list on every call, so callers may change it without touching the settings.
            return list;
        }

        /// <summary>Every keep-out: one item per keep-out and one per KeepOut modifier that carries
        /// a zone, with its Enabled state.</summary>
        public IEnumerable<(object Source, KeepOutZone Zone, bool Enabled)> KeepOutItems() =>
            KeepOuts.Select(z => ((object)z, z, z.Enabled)).Concat(
                Modifiers.Where(m => m.Target == ModifierTarget.KeepOut && m.ExactZone != null)
                    .Select(m => ((object)m, m.ExactZone, m.Enabled)));

        // ===== Generators =====

        [Browsable(false)]
        public List<PointGenerator> Generators { get; set; } = new List<PointGenerator>();  // settings model, hidden

        // ===== Path edges =====

        /// <summary>The name of the picked path edges / sketch curves, for display.</summary>
        [Category(PathCat), DisplayName("Path"), ReadOnly(true),
         Modes(PatternKind.Path),
         Description("The edges / sketch curves the bodies go along (pick them in the box below), " +
                     "joined head to tail into chains.")]
        public string PathName { get; set; } = "";

        /// <summary>The spacing between neighbouring bodies along the path, fitted to whole steps.</summary>
        [Category(PathCat), DisplayName("Spacing (mm)"),
         Modes(PatternKind.Path),
         ShowWhen("PathBySpacing"),
         Description("Distance between neighbouring bodies along the path (Spacing ramps change it). " +
                     "Fitted to whole steps.")]
        public double PathPitch { get; set; } = 5;

        /// <summary>
        /// Shown only when counting by Count. With 10 on an open chain, the first and last bodies
        /// sit on the ends and eight sit between them.
        /// </summary>
        [Category(PathCat), DisplayName("Count"),
         Modes(PatternKind.Path),
         ShowWhen("PathBy", PathSpacing.Count),
         Description("Bodies per chain (on an open chain both ends included).")]
        public int PathCount { get; set; } = 10;

        /// <summary>
        /// RefreshProperties.All lets the corner angle appear or disappear at once, because it
        /// applies only to Sharp corners.
        /// </summary>
        [Category(PathCat), DisplayName("At joints"),
         Modes(PatternKind.Path),
         RefreshProperties(RefreshProperties.All),
         Description("Where the curves of a chain meet. " +
                     "Ignore: the bodies run on across. " +
                     "Sharp corners: a body on every corner (the curves turn by more than the corner " +
                     "angle), the spacing fitted between them. " +
                     "Every vertex: a body on every joint, each curve laid out on its own.")]
        public PathJoints PathJoints { get; set; } = PathJoints.SharpCorners;

        /// <summary>
        /// Compared with the turn between the curves at a joint. With 30, a joint turning 45° gets
        /// a body and one turning 20° does not.
        /// </summary>
        [Category(PathCat), DisplayName("Corner angle (°)"),
         Modes(PatternKind.Path),
         ShowWhen("PathJoints", PathJoints.SharpCorners),
         Description("A joint whose curves turn by more than this is a corner.")]
        public double PathCornerAngle { get; set; } = 30;

        /// <summary>The ramps of a path mapping, along each chain.</summary>
        [Browsable(false)]
        public List<PathRamp> PathRamps { get; set; } = new List<PathRamp>();

        /// <summary>Per-edge path settings.</summary>
        [Browsable(false)]
        public List<PathEdge> PathEdges { get; set; } = new List<PathEdge>();

        /// <summary>The collected references (one per edge or curve) the path mapping follows.</summary>
        [Browsable(false)]
        public List<PathItemRef> PathItems { get; set; } = new List<PathItemRef>();

        // ===== Size (pattern mode) =====

        [Category(ShapeCat), DisplayName("Size (mm)"),
         Modes(PatternKind.Pattern),
         ShowWhen("UsesSize"),
         Description("Circle: diameter. Polygon: circumscribed diameter. Slot: overall length.")]
        public double Size { get; set; } = 4;

        /// <summary>Web width of the Cell shape: material left between neighbouring cells.</summary>
        [Category(ShapeCat), DisplayName("Web width (mm)"),
         Modes(PatternKind.Pattern),
         ShowWhen("Shape", ShapeType.Cell),
         Description("Only for Cell: the width of the material left between neighbouring cells " +
                     "(each cell is inset by half of it).")]
        public double WebWidth { get; set; } = 1.0;

        /// <summary>Corner radius of the Cell shape.</summary>
        [Category(ShapeCat), DisplayName("Corner radius (mm)"),
         Modes(PatternKind.Pattern),
         ShowWhen("Shape", ShapeType.Cell),
         Description("Only for Cell: rounds the cell corners (0 = sharp).")]
        public double CornerRadius { get; set; } = 0.6;

        /// <summary>Slot width.</summary>
        [Category(ShapeCat), DisplayName("Slot width (mm)"),
         Modes(PatternKind.Pattern),
         ShowWhen("Shape", ShapeType.Slot),
         Description("Only for Slot.")]
        public double SlotWidth { get; set; } = 2;

        /// <summary>
        /// Starts at 6, so a new polygon is a hexagon. It is written only through PolygonSides,
        /// which keeps it at 3 or more.
        /// </summary>
        private int _polygonSides = 6;

        // ===== Shape mixing =====

        /// <summary>The second shape's size (diameter / circumscribed diameter / slot length).</summary>
        [Category(ShapeCat), DisplayName("Second size (mm)"),
         Modes(PatternKind.Pattern),
         ShowWhen("TwoShapes"),
         Description("The second shape's size (a circle's diameter, a polygon's circumscribed diameter, " +
                     "a slot's length).")]
        public double SecondSize { get; set; } = 4;

        /// <summary>
        /// The second polygon's side count, kept at 3 or more by SecondSides.
        /// </summary>
        private int _secondSides = 4;

        /// <summary>The second shape's slot width.</summary>
        [Category(ShapeCat), DisplayName("Second slot width (mm)"),
         Modes(PatternKind.Pattern),
         ShowWhen("SecondIsSlot"),
         Description("The second shape as a slot: its width.")]
        public double SecondSlotWidth { get; set; } = 2;

        // ===== Custom shape (Shape = Custom) =====

        /// <summary>Name of the picked sketch, for display.</summary>
        [Category(ShapeCat), DisplayName("Custom sketch"), ReadOnly(true),
         Modes(PatternKind.Pattern),
         ShowWhen("Shape", ShapeType.Custom),
         Description("The sketch used for Shape = Custom, as it was when picked (pick it again after " +
                     "editing it). Its origin is the shape centre, its X / Y the pattern X / Y.")]
        public string CustomShapeName { get; set; } = "";

        /// <summary>The captured sketch curves (settings model, hidden — lives on the feature).</summary>
        [Browsable(false)]
        public List<ShapeCurve> CustomShape { get; set; } = new List<ShapeCurve>();

        // ===== Quality =====

        /// <summary>Samples per outline (line / curve).</summary>
        [Category(QualityCat), DisplayName("Samples per outline"),
         Modes(PatternKind.Pattern),
         ShowWhen("HasOutline"),
         Description("How many points each outline is sampled with before mapping. " +
                     "More = closer to the surface, slower.")]
        public int Segments { get; set; } = 16;

        /// <summary>
        /// Sphere is the default, and Normalize turns None into Sphere. None shows up only when
        /// FromXml migrates files older than version 2.
        /// </summary>
        [Category(BodyCat), DisplayName("Body"),
         Modes(PatternKind.Body, PatternKind.Path),
         RefreshProperties(RefreshProperties.All), ShowWhen("MakesBodies"),
         Description("The solid placed at every point, sized by Size and the Size modifiers, turned by " +
                     "the Rotation modifiers. Custom: a solid body of this part (pick it below), modelled at " +
                     "the origin pointing +Z, used at its modelled size (Scale and Size modifiers still apply).")]
        public BodyType Body { get; set; } = BodyType.Sphere;

        /// <summary>
        /// Only a display name. The stored reference is CustomBodyRef, and ApplyPreset falls back
        /// to Sphere when that reference is null.
        /// </summary>
        [Category(BodyCat), DisplayName("Custom body"), ReadOnly(true),
         Modes(PatternKind.Body, PatternKind.Path),
         ShowWhen("Body", BodyType.Custom), ShowWhen("MakesBodies"),
         Description("The body used for Body = Custom (pick it below). Its origin goes onto the face, " +
                     "its +Z axis along the body axis, its +X along the pattern X.")]
        public string CustomBodyName { get; set; } = "";

        /// <summary>
        /// A display name like the other picked references. The curves themselves are held in
        /// SketchCurves.
        /// </summary>
        [Category(SketchCat), DisplayName("Sketch"), ReadOnly(true),
         Modes(PatternKind.Sketch),
         Description("The 2D sketch mapped onto the faces (pick it below; none: only the generators' curves " +
                     "from the Task Pane). Its X / Y are the canvas X / Y: draw it on the Front plane over " +
                     "'Draw faces outline'. Offset, Rotation and Scale (Placement) move it from there. A copy is " +
                     "stored; pick the sketch again after editing it.")]
        public string SketchName { get; set; } = "";

        /// <summary>
        /// MapsSketch is true only when this list has curves. FromXml clears it for old sketch
        /// files that used generators instead.
        /// </summary>
        [Browsable(false)]
        public List<ShapeCurve> SketchCurves { get; set; } = new List<ShapeCurve>();

        // ===== Placement =====

        [Category(Placement), DisplayName("Scale"),
         Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         ShowWhen("UsesPlacement"),
         Description("Uniform scale of the whole pattern (shapes and spacing) or of the sketch, about the " +
                     "canvas origin. Shift + mouse wheel in the canvas.")]
        public double Scale { get; set; } = 1;

        /// <summary>
        /// Shown only for a custom-plane projection. The picked face's direction itself is in
        /// PlaneNormalX/Y/Z.
        /// </summary>
        [Category(MappingCat), DisplayName("Plane"), ReadOnly(true),
         Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         ShowWhen("Mode", MappingMode.Projection), ShowWhen("Direction", ProjectionDirection.CustomPlane),
         Description("The plane whose normal is the projection direction (pick it in the box below). " +
                     "A reference plane is read again at every rebuild; a planar face's direction is " +
                     "stored as it was when picked.")]
        public string PlaneName { get; set; } = "";

        /// <summary>
        /// Applies in every kind. The shapes keep this distance from face edges and keep-outs, and
        /// sketch curves are cut at it.
        /// </summary>
        [Category(BorderCat), DisplayName("Margin (mm)"),
         Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         Description("Minimum distance to the face edges (outer boundary and holes); " +
                     "also around keep-outs. Sketch: the curves are cut there.")]
        public double Margin { get; set; } = 2.0;

        [Browsable(false)]
        public string FaceSignature { get; set; } = "";

        /// <summary>Height (mm) by which shapes stand out of the faces (Emboss) or are cut in (Deboss).</summary>
        [Category(Output), DisplayName("Height / depth (mm)"),
         Modes(PatternKind.Pattern, PatternKind.Sketch),
         PictureLabel(PagePicture.Distance), ShowWhen("UsesReliefHeight"),
         Description("Emboss: how far the shapes stand out of the faces. " +
                     "Deboss: how deep they are cut in.")]
        public double ReliefHeight { get; set; } = 0.5;

        /// <summary>
        /// Shown while MakesRelief is true. A value other than 0.1 makes ToXml write at least
        /// version 9, so older readers never see a changed threshold.
        /// </summary>
        [Category(Output), DisplayName("Fill gaps below (mm²)"),
         Modes(PatternKind.Pattern, PatternKind.Sketch),
         ShowWhen("MakesRelief"),
         Description("Shapes that run into each other become one shape. A gap left between them that is " +
                     "smaller than this area is filled: such specks are too small to make and often " +
                     "cannot be built. 0 = only gaps narrower than 0.1 mm.")]
        public double FillGapsBelow { get; set; } = 0.1;

        /// <summary>Planes a mould pulls along: every shape's walls run along a pull direction instead of
        /// the faces' normal, so it leaves the mould.</summary>
        [Browsable(false)]
        public List<PullDirection> Pulls { get; set; } = new List<PullDirection>();

        // ===== Quality / misc =====

        [Category(QualityCat), DisplayName("Max shapes"),
         Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Path),
         Description("Safety limit. Generation stops after this many shapes.")]
        public int MaxShapes { get; set; } = 3000;

        /// <summary>
        /// A distance in mm. The default of 0.010 means a mapped point may lie up to 10 µm off the
        /// surface and still count as on the face.
        /// </summary>
        [Category(QualityCat), DisplayName("On-face tolerance (mm)"),
         Modes(PatternKind.Pattern, PatternKind.Body, PatternKind.Sketch),
         Description("A mapped point counts as 'on the face' if it is this close to it.")]
        public double FaceTolerance { get; set; } = 0.010;

        // ===== Modifiers =====

        [Browsable(false)]
        public List<Modifier> Modifiers { get; set; } = new List<Modifier>();

        /// <summary>
        /// Kept only so older files can be read. FromXml moves every entry into Modifiers and then
        /// empties the list, so a loaded object always has it empty.
        /// </summary>
        [Browsable(false)]
        public List<KeepOutZone> KeepOuts { get; set; } = new List<KeepOutZone>();  // old files

        // ===== Follow edges =====

        [Browsable(false)]
        public List<FollowEdge> FollowEdges { get; set; } = new List<FollowEdge>();  // settings model

        /// <summary>Follow edges: each chosen side lies halfway between two rows.</summary>
        [Browsable(false)]
        [Category(LayoutCat), DisplayName("Snap to whole rows"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("Follows"),
         Description("Follow edges: each chosen side lies halfway between two rows, so the nearest " +
                     "row runs half a pitch inside it.")]
        public bool FollowSnap { get; set; } = true;

        /// <summary>How far the bending spreads from the chosen sides. 0 = half the faces' size.</summary>
        [Browsable(false)]
        [Category(LayoutCat), DisplayName("Follow reach (mm)"),
         Modes(PatternKind.Pattern, PatternKind.Body),
         ShowWhen("Follows"),
         Description("Follow edges: how far the bending spreads from the chosen sides into the faces " +
                     "(0 = half the faces' size). Small: only the rows near a side bend; large: the " +
                     "whole pattern follows the sides.")]
        public double FollowReach { get; set; }

        /// <summary>Bend each shape with the rows: a circle where the rows bend becomes an oval.
        /// Off: only the layout bends; bodies keep their form either way.</summary>
        [Category(LayoutCat), DisplayName("Bend shapes"),
         Modes(PatternKind.Pattern),
         ShowWhen("BendsLayout"),
         Description("Follow edges and position modifiers: on = each shape is bent with the rows (a " +
                     "circle where the rows bend becomes an oval); off = only the layout bends, each " +
                     "shape keeps its form and turns with its row. Bodies always keep their form.")]
        public bool FollowBendShapes { get; set; } = true;

        /// <summary>
        /// True either when a follow edge is active, or on a flat, non-sketch layout with an
        /// enabled Push, Twist or Follow modifier whose target Offers accepts.
        /// </summary>
        [Browsable(false), XmlIgnore]
        public bool BendsLayout => Follows || (!OnModel && Kind != PatternKind.Sketch && Modifiers.Exists(m =>
            m.Enabled && (m.Target == ModifierTarget.Push || m.Target == ModifierTarget.Twist
                          || m.Target == ModifierTarget.Follow) && Offers(m.Target)));

        /// <summary>A follow edge is active (enabled, with influence and points) on a flat layout
        /// that bends.</summary>
        [Browsable(false), XmlIgnore]
        public bool Follows => !OnModel && Kind != PatternKind.Sketch && !IsGenerative && FollowsLayout
            && FollowEdges.Exists(e => e.Enabled && e.Influence != 0
                                         && e.Points().Any());

        /// <summary>The Line grid applies: a flat bending layout without spaced layouts.</summary>
        [Browsable(false), XmlIgnore]
        public bool FollowsGuides => !OnModel && Kind != PatternKind.Sketch && !IsGenerative && FollowsLayout
            && !SpacedLayouts.Applies(this);

        /// <summary>This layout bends with edges: a square / hex / staggered grid, Voronoi or the
        /// triangle grid.</summary>
        [Browsable(false), XmlIgnore]
        public bool FollowsLayout => Layout == PatternLayout.SquareGrid || Layout == PatternLayout.HexGrid
            || Layout == PatternLayout.Staggered || Layout == PatternLayout.Voronoi
            || Layout == PatternLayout.TriangleGrid;

        /// <summary>The line families of the layout: one per lattice direction with its spacing,
        /// placed by the Offset (half a spacing off, except the triangle grid's lines, which run
        /// through it).</summary>
        public List<LineFamily> LineFamilies()
        {
            // A scale of 0 or less is treated as 1, so the families never collapse to zero
            // spacing.
            double scale = Scale > 0 ? Scale : 1;
            // Converts the grid's degrees to radians once for all families.
            double rot = Rotation * Math.PI / 180;
            // The working pitch in canvas units: with a pitch of 6 and a scale of 1.5, it is 9.
            double pitch = Pitch * scale;
            // Offsets are used unscaled, because Scale works about the canvas origin and the
            // offset moves the scaled pattern.
            var offset = new Vec2(OffsetX, OffsetY);
            var list = new List<LineFamily>();
            // The distance between neighbouring hex or triangle rows. For a pitch of 6 it is about
            // 5.196.
            double hexStep = pitch * Math.Sqrt(3) / 2;

            // Adds one family of parallel lines. Its direction is turned by the pattern rotation,
            // and its reference line passes through the offset, shifted by half a spacing unless
            // "through" is set.
            void AddFamily(double angleDeg, double spacing, bool snap, bool through)
            {
                // The family's local angle, turned by the whole pattern's rotation.
                var dir = new Vec2(Math.Cos(angleDeg * Math.PI / 180), Math.Sin(angleDeg * Math.PI / 180)).Rotated(rot);
                // The left-hand perpendicular of the direction. Spacing and Ref are measured along
                // it.
                var normal = new Vec2(-dir.Y, dir.X);
                // Grid lines sit between rows of shapes (half a spacing off). Triangle-grid lines
                // run through the lattice points, so they have no shift.
                double shift = through ? 0 : spacing / 2;
                // Ref is the offset projected onto the normal plus the shift. At rotation 0 the 0°
                // family has normal (0,1), so with Offset Y 2 and hex spacing 5.196 its Ref is
                // about 4.598.
                list.Add(new LineFamily
                {
                    Dir = dir, Normal = normal, Spacing = spacing,
                    Ref = normal.X * offset.X + normal.Y * offset.Y + shift,
                    RowShift = shift, LocalAngle = angleDeg,
                    Snappable = snap && spacing > 1e-9,
                });
            }

            // Layouts not listed here (Rings, Sunflower, Random, Generative, the ring grid) get no
            // families and return an empty list.
            switch (Layout)
            {
                case PatternLayout.SquareGrid:
                    // The row family uses RowStep, so an exact vertical spacing is kept. The
                    // column family uses the pitch.
                    AddFamily(0, RowStep * scale, true, false);
                    // Columns 90° on, one pitch apart.
                    AddFamily(90, pitch, true, false);
                    break;
                // Three families 60° apart, each one hex row step apart.
                case PatternLayout.HexGrid:
                    // The row family of the hex lattice.
                    AddFamily(0, hexStep, true, false);
                    // The first slanted family of the hex lattice.
                    AddFamily(60, hexStep, true, false);
                    // The second slanted family of the hex lattice.
                    AddFamily(120, hexStep, true, false);
                    // The hex layout needs no other families.
                    break;
                // The staggered rows can snap; the columns cannot, because every row is shifted.
                case PatternLayout.Staggered:
                    // Uses the stored row spacing when one is set, otherwise the pitch, and scales
                    // it like the pitch.
                    AddFamily(0, (RowSpacing > 0 ? RowSpacing : Pitch) * scale, true, false);
                    // Columns one pitch apart; they do not snap, because the row shift moves them.
                    AddFamily(90, pitch, false, false);
                    // The staggered layout needs no other families.
                    break;
                // Voronoi takes the hex lattice it starts from, but no family snaps, because the
                // randomness moves the centres off the lines.
                case PatternLayout.Voronoi:
                    // The row family of the underlying hex lattice.
                    AddFamily(0, hexStep, false, false);
                    // The first slanted family; it cannot be snapped to.
                    AddFamily(60, hexStep, false, false);
                    // The second slanted family; it cannot be snapped to.
                    AddFamily(120, hexStep, false, false);
                    // The Voronoi layout needs no other families.
                    break;
                // The same three directions as the hex grid, but "through" puts the lines on the
                // triangle edges instead of between them.
                case PatternLayout.TriangleGrid:
                    // Lines through the lattice points, no half-spacing shift.
                    AddFamily(0, hexStep, true, true);
                    // The first slanted edge family of the triangles.
                    AddFamily(60, hexStep, true, true);
                    // The second slanted edge family of the triangles.
                    AddFamily(120, hexStep, true, true);
                    // The triangle grid needs no other families.
                    break;
            }
            // Empty for any layout that FollowsLayout rejects.
            return list;
        }

        /// <summary>Persisted format version (XML attribute), set by ToXml - see
        /// <see cref="CurrentVersion"/>.</summary>
        [XmlAttribute("version")]
        [Browsable(false)]
        public int Version { get; set; }

        /// <summary>
        /// 0 is the default and is not written to XML. A nonzero value on a split-line relief makes
        /// ToXml write at least version 10.
        /// </summary>
        [Browsable(false), DefaultValue(0)]
        public int SplitOrder { get; set; }

        /// <summary>
        /// Not stored, but ToXml reads it: with a straight-walled relief it raises the version to
        /// 7.
        /// </summary>
        [Browsable(false), XmlIgnore]
        public bool NamesInFeature { get; set; }

        /// <summary>A sketch is mapped and it has generators too.</summary>
        [Browsable(false), XmlIgnore]
        public bool SketchAndGenerators => MapsSketch && SketchOfGenerators;

        /// <summary>The settings as XML, with the lowest format version that holds everything used.</summary>
        public string ToXml()
        {
            // Writing changes the object: SketchFrom is brought in line with whether a sketch is
            // mapped, so readers before version 4 take the sketch or the generators correctly.
            if (Kind == PatternKind.Sketch)
                SketchFrom = MapsSketch ? SketchSource.Sketch : SketchSource.Generators;

            // A chain from the newest feature down: the first condition that holds sets the
            // version. For example, a pattern whose newest feature is a pull direction gets 6, and
            // one using none of these gets 2. A new feature needs a tier placed by its version.
            Version = Modifiers.Any(m => m.Target == ModifierTarget.KeepOut || m is RectRegion
                                         || m is PolygonRegion || (m is PointAttractor c2 && c2.Core > 0))
                          ? CurrentVersion
                : Generators.Any(g => g is GenHelix)            ? 13
                : Layout == PatternLayout.SquareGrid && RowSpacing > 0 ? 12
                : RowsExact && RowSpacing > 0 && Layout == PatternLayout.Staggered ? 12
                : Modifiers.Any(m => m is DrawnCurve || m.Target == ModifierTarget.Push
                                                      || m.Target == ModifierTarget.Twist
                                                      || m.Target == ModifierTarget.Follow) ? 11
                : SplitsFaces && SplitOrder != 0             ? 10
                : MakesRelief && System.Math.Abs(FillGapsBelow - 0.1) > 1e-9 ? 9
                : OnModel && OnModelLayout == ScatterLayout.Geodesic ? 8
                : Modifiers.Any(m => m is EdgeDistance d && d.Excluded.Count > 0) ? 8
                : NamesInFeature && SkinKind                      ? 7
                : PullOn                                          ? 6
                : OnModelRings                                    ? 5
                : SketchAndGenerators                             ? 4
                : Strokes || ParallelWalls || TwoShapes || Mode == MappingMode.OnModel ? 3
                : Generators.Any(g => g is GenGrowth)            ? 3
                : Modifiers.Any(m => m.Target == ModifierTarget.Spacing || m.Target == ModifierTarget.Mix) ? 3
                : 2;
            // Writes into a string, not a file, so the feature can keep the text.
            using (var writer = new StringWriter())
            {
                // Uses the shared cached serializer, which covers public read/write properties not
                // marked XmlIgnore.
                Serializer.Serialize(writer, this);
                // Returns the whole XML text. Version is written as the root's "version"
                // attribute.
                return writer.ToString();
            }
        }

        /// <summary>Reads settings from XML and brings older files up to date.</summary>
        public static PatternSettings FromXml(string xml)
        {
            // Called with the raw text before anything is deserialized, together with the current
            // version and the tool name.
            SettingsVersion.Check(xml, CurrentVersion, "Pattern Mapper");
            // Filled by the deserializer and then moved up to date step by step below.
            PatternSettings s;
            using (var reader = new StringReader(xml))
                s = (PatternSettings)Serializer.Deserialize(reader);
            // files without the Taper setting: a generator whose size changes from start to end
            // (images excepted) tapers along the curve
            if (!xml.Contains("<Taper>"))
                foreach (var g in s.Generators)
                    if (!(g is GenImage) && Math.Abs(g.SizeEndPercent - g.SizePercent) > 1e-9)
                        g.Taper = SizeTaper.AlongCurve;
            // files without the Bend shapes setting bend their shapes
            if (!xml.Contains("<FollowBendShapes>")) s.FollowBendShapes = true;
            // Before version 12 a square grid had no row spacing, so any stored value is dropped.
            // This matches ToXml, which writes 12 or more whenever a square grid has a row
            // spacing.
            if (s.Version < 12 && s.Layout == PatternLayout.SquareGrid) s.RowSpacing = 0;   // no row spacing then

            // files before the version existed: body features then were Point shapes with a body
            if (s.Version < 2)
            {
                // Very old files without a Body element are marked None here, so the check below
                // can tell a body feature from a pattern. Normalize later turns any remaining None
                // into Sphere.
                if (!xml.Contains("<Body>")) s.Body = BodyType.None;
                // In such files a body feature was a Point shape with a body. It becomes the Body
                // kind with a circle shape.
                if (s.Shape == ShapeType.Point && s.Body != BodyType.None)
                {
                    // Becomes the Body kind.
                    s.Kind = PatternKind.Body;
                    // The point shape is replaced so the grid shows a usable shape if the kind is
                    // changed later.
                    s.Shape = ShapeType.Circle;
                }
                else
                    s.Kind = PatternKind.Pattern;
            }

            // older sketch files chose between the sketch and the generators
            if (s.Version < 4 && s.Kind == PatternKind.Sketch)
            {
                // Files before version 4 chose one source. SketchOnly turns the generators off, so
                // only the sketch stays mapped.
                if (s.SketchFrom == SketchSource.Sketch)
                {
                    // Generators stay in the list but are disabled, so the user can turn them on
                    // again.
                    foreach (var g in s.Generators) g.Enabled = false;
                }
                else
                {
                    // The generator source drops the sketch, so MapsSketch becomes false and only
                    // the generators' curves stay.
                    s.SketchCurves.Clear();
                    // Also clears the display name, so the grid does not show a sketch that is no
                    // longer stored.
                    s.SketchName = "";
                }
            }

            // the plain keep-outs become modifiers targeting KeepOut
            foreach (var z in s.KeepOuts)
            {
                // Turns a plain keep-out zone into a modifier. A zone that ModifierStack.FromZone
                // cannot convert is skipped and lost when the list is cleared below.
                var m = ModifierStack.FromZone(z);
                // The unconverted zone is left behind and goes when the list is cleared.
                if (m == null) continue;
                // The new modifier must target KeepOut so that KeepOutZones and KeepOutItems pick
                // it up.
                m.Target = ModifierTarget.KeepOut;
                // Added after the existing modifiers, so the stack order of the file's modifiers
                // stays the same.
                s.Modifiers.Add(m);
            }
            // Always empty afterwards, so a file saved again holds its keep-outs only as
            // modifiers.
            s.KeepOuts.Clear();

            // Runs last, after the migrations that can set Body to None.
            s.Normalize();
            // Every loaded object and every Clone has been through these steps.
            return s;
        }

        /// <summary>
        /// Building an XmlSerializer is costly, so one instance is made per type and reused.
        /// Serialize and Deserialize on a shared instance are thread-safe.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(PatternSettings));

        /// <summary>A body type of None becomes Sphere.</summary>
        public void Normalize()
        {
            // The only body-type rule here. It guarantees the other code never sees None after
            // loading, cloning or applying a preset.
            if (Body == BodyType.None) Body = BodyType.Sphere;
        }

        /// <summary>A deep copy of these settings, including the modifier stack.</summary>
        public PatternSettings Clone()
        {
            // serialize round trip gives a true deep copy including the polymorphic modifier list
            return FromXml(ToXml());
        }

        /// <summary>Whether a modifier target does anything for the current settings.</summary>
        public bool Offers(ModifierTarget t)
        {
            // The grid and BendsLayout ask this to decide whether a modifier target has any effect
            // with the current settings.
            switch (t)
            {
                // Size and Rotation need something with extent: a body, or a Pattern shape other
                // than a point.
                case ModifierTarget.Size:
                // Rotation follows the same rule as Size.
                case ModifierTarget.Rotation:
                    // bodies and shapes alike; a point pattern has no shape
                    return HasBody || (Kind == PatternKind.Pattern && Shape != ShapeType.Point);
                // Moving along the axis has a meaning only for bodies.
                case ModifierTarget.Offset:
                    // True only for the Body kind.
                    return HasBody;
                // Depth changes the relief height, so split lines and 3D sketches do not offer it.
                case ModifierTarget.Depth:
                    // False for split lines and 3D sketches, which have no height.
                    return UsesReliefHeight;   // only when the relief raises / cuts the shapes
                // Spacing reshapes a flat layout. SpacedLayouts.Supports decides which layouts
                // accept it.
                case ModifierTarget.Spacing:
                    // only flat layouts that support a spacing change
                    return !OnModel && SpacedLayouts.Supports(Layout);
                // Mix needs a second shape to blend towards.
                case ModifierTarget.Mix:
                    // False whenever Second shape is None.
                    return TwoShapes;   // only with a second shape to mix in
                // Push and Twist move points of the flat lattice, so they are not offered for On
                // model or for sketches.
                case ModifierTarget.Push:
                // Twist follows the same rule as Push.
                case ModifierTarget.Twist:
                    // a reshape of the flat lattice
                    return !OnModel && Kind != PatternKind.Sketch;
                // Follow goes through the line-grid rules of FollowsGuides.
                case ModifierTarget.Follow:
                    // False for On model, sketches, generative layouts and any layout that
                    // SpacedLayouts.Applies accepts.
                    return FollowsGuides;
                // Keep-outs work in the flat view only.
                case ModifierTarget.KeepOut:
                    // False for On model and sketches.
                    return !OnModel && Kind != PatternKind.Sketch;
                // Any target not listed above is always offered.
                default:
                    // True for any target without a rule of its own.
                    return true;
            }
        }

        /// <summary>Modifiers that take part in On model: the noise and surface field modifiers.</summary>
        public static bool ActsOnModel(Modifier m) => m is NoiseField || m is SurfaceField;

        /// <summary>A message listing the enabled modifiers / keep-outs / generators / follow edges
        /// that On model leaves unused, or null when there are none or it does not apply.</summary>
        public string OnModelUnused()
        {
            // Returns null for flat modes and for the Sketch kind. Only On model leaves the
            // flat-view items unused.
            if (!OnModel || Kind == PatternKind.Sketch) return null;
            // Collects the text pieces one by one, so the final message lists only what is
            // actually unused.
            var parts = new System.Collections.Generic.List<string>();
            // Noise and surface-field modifiers also act on the model, so only the other enabled
            // modifiers are counted.
            int mods = Modifiers.Count(m => m.Enabled && !ActsOnModel(m));
            // Counts the enabled plain keep-outs. After FromXml this list is empty, so keep-outs
            // usually show up among the modifiers.
            int keeps = KeepOuts.Count(z => z.Enabled);
            // Counts the enabled generators.
            int gens = Generators.Count(g => g.Enabled);
            // Any enabled follow edge counts. The message names it without a number.
            int fe = FollowEdges.Count(e => e.Enabled);
            // Uses the singular for one: 1 modifier, 3 modifiers.
            if (mods > 0) parts.Add(mods == 1 ? "1 modifier" : mods + " modifiers");
            // Singular or plural in the same way.
            if (keeps > 0) parts.Add(keeps == 1 ? "1 keep-out" : keeps + " keep-outs");
            // Singular or plural in the same way.
            if (gens > 0) parts.Add(gens == 1 ? "1 generator" : gens + " generators");
            // Named once, however many follow edges are enabled.
            if (fe > 0) parts.Add("Follow edges");
            // Null means nothing is unused.
            if (parts.Count == 0) return null;
            // For two unused modifiers and a follow edge the text starts "not used with Mapping =
            // On model: 2 modifiers, Follow edges".
            return "not used with Mapping = On model: " + string.Join(", ", parts)
                 + " (placed in the flat view — on the model the shapes lie on the part itself)";
        }

        /// <summary>This pattern has bodies (Kind = Body).</summary>
        [Browsable(false), XmlIgnore]
        public bool HasBody => Kind == PatternKind.Body;

        /// <summary>The logical shape used for drawing: a body pattern puts a point at every position,
        /// a sketch maps its curves.</summary>
        [Browsable(false), XmlIgnore]
        public ShapeType Effective => Kind == PatternKind.Body ? ShapeType.Point
            : Kind == PatternKind.Sketch ? ShapeType.Custom : Shape;

        /// <summary>The body height, falling back to the body size when 0.</summary>
        [Browsable(false), XmlIgnore]
        public double BodyHeightOrSize => BodyHeight > 0 ? BodyHeight : Size;

        // ===== Presets =====

        public void ApplyPreset(PatternSettings preset, PatternKind? fixedKind = null)
        {
            // Works on a clone so that the lists taken over below (generators, modifiers, custom
            // curves) are never shared with the preset object.
            var p = preset.Clone();

            // a fixed kind keeps the pattern in its kind; otherwise the preset's kind is taken
            var kind = fixedKind ?? p.Kind;
            // Records whether the preset was made for the kind being kept. The shape, body and
            // line settings are taken only then.
            bool sameKind = p.Kind == kind;
            // Sets the kind before anything else. The layout fields below are taken in every case.
            Kind = kind;

            // Layout fields apply to every kind, so they are always copied from the preset.
            Layout = p.Layout;
            Pitch = p.Pitch;
            PatternWidth = p.PatternWidth;
            PatternHeight = p.PatternHeight;
            Randomness = p.Randomness;
            Seed = p.Seed;
            SizeFollowsRadius = p.SizeFollowsRadius;
            // Row spacing and RowsExact are copied together, so an exact vertical spacing keeps
            // its meaning.
            RowSpacing = p.RowSpacing;
            RowsExact = p.RowsExact;
            RowShift = p.RowShift;
            // Takes over the clone's list itself. The preset keeps its own list.
            Generators = p.Generators;
            // The overlap rule and its limits are copied as one group.
            Overlap = p.Overlap;
            Clearance = p.Clearance;
            MinShrink = p.MinShrink;
            MaxGrow = p.MaxGrow;
            HideBelow = p.HideBelow;
            RingPattern = p.RingPattern;
            RingSpacing = p.RingSpacing;
            RingTwist = p.RingTwist;
            RingCentre = p.RingCentre;
            RingFit = p.RingFit;
            RingSymmetry = p.RingSymmetry;
            TurnWithCell = p.TurnWithCell;
            // A preset of another kind would bring shapes or bodies that do not fit, so this block
            // is skipped and the current shape, body and border settings stay.
            if (sameKind)
            {
                // the shapes / body / lines are applied only to the same kind
                SecondShape = p.SecondShape;
                // The second-shape settings go with the shape choice.
                SecondSize = p.SecondSize;
                SecondSides = p.SecondSides;
                SecondSlotWidth = p.SecondSlotWidth;
                SecondRotation = p.SecondRotation;
                ShapeMixing = p.ShapeMixing;
                MixAmount = p.MixAmount;
                // Shape, size and sides are copied together, so the grid conditions that depend on
                // them stay consistent.
                Shape = p.Shape;
                Size = p.Size;
                SlotWidth = p.SlotWidth;
                // Goes through the setter, so the preset's count is clamped to at least 3 again.
                PolygonSides = p.PolygonSides;
                WebWidth = p.WebWidth;
                CornerRadius = p.CornerRadius;
                ShapeRotation = p.ShapeRotation;
                // Sampling density goes with the shape.
                Segments = p.Segments;
                // The line treatment goes with the shape.
                StrokeWidth = p.StrokeWidth;
                StrokeClosed = p.StrokeClosed;
                StrokeEnds = p.StrokeEnds;
                StrokeCorners = p.StrokeCorners;
                StrokeTaper = p.StrokeTaper;
                StrokeTaperShape = p.StrokeTaperShape;
                StrokeTaperLength = p.StrokeTaperLength;
                StrokeTipWidth = p.StrokeTipWidth;
                // Copied first and checked again just below for a custom body.
                Body = p.Body;
                BodyHeight = p.BodyHeight;
                BodyTopSize = p.BodyTopSize;
                BodyOffset = p.BodyOffset;
                // The body axis choice goes with the body settings.
                Axis = p.Axis;
                // The preset's body reference is not copied, so a custom body stays only when this
                // feature already has one. Otherwise a sphere is used.
                if (p.Body == BodyType.Custom)
                    Body = CustomBodyRef != null ? BodyType.Custom : BodyType.Sphere;
                // A custom shape is taken over only when the preset captured curves. If it
                // captured none, the current curves stay.
                if (p.Shape == ShapeType.Custom && p.CustomShape?.Count > 0)
                {
                    CustomShape = p.CustomShape;   // an empty capture keeps this one
                    // The display name goes with the curves, so the grid names the shape actually
                    // used.
                    CustomShapeName = p.CustomShapeName;
                }

                // Margin and border mode are treated as part of the shape settings.
                Margin = p.Margin;
                // Taken only for the same kind, as with the other shape settings.
                AtBorder = p.AtBorder;
            }

            // the preset's modifiers replace the current ones; the current KeepOut modifiers
            // stay, behind them
            Modifiers = p.Modifiers.Concat(Modifiers.Where(m => m.Target == ModifierTarget.KeepOut)).ToList();
            // Applies the Body None-to-Sphere rule once more after the copy.
            Normalize();
        }
    }
}
