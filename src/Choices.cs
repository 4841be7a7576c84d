/*
 * Choice lists used by the features and the editor, covering layouts, profiles, outputs, borders,
 * modifier targets, licence states and panel glyphs. Members without an explicit number take 0, 1,
 * 2 in declaration order, so the first member is each enum's default, and reordering members
 * changes their numbers. ShownAs and Description attach a text to a member, and Browsable(false)
 * marks a member as not browsable. XmlEnum fixes the name XmlSerializer writes, and Flags makes
 * EditorScope a set of bits. Several lists share member names but not numbers, so values move
 * between them only by name.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
  public enum AfsFreeEdges
  {
    [ShownAs("Equal legs")]
    EqualLegs,
    Arc,
  }

  /// <summary>
  /// Member for member the same as FillJoinKind, from Smooth 0 to Kink 4.
  /// </summary>
  public enum AfsJoinKind
  {
    Smooth,
    Corner,
    Dip,
    Tip,
    Kink,
  }

  /// <summary>
  /// The same eight members in the same order as FillProfile, so every name has one number in both
  /// lists, from Smooth 0 to SeamG2 7.
  /// </summary>
  public enum AfsProfile
  {
    Smooth,
    Linear,
    Bell,
    Sharp,
    Plateau,
    Crease,
    Seam,
    [ShownAs("Seam G2")]
    SeamG2,
  }

  /// <summary>
  /// Matches FillReference: Face 0, Mirror 1, Guide 2.
  /// </summary>
  public enum AfsReference
  {
    Face,
    Mirror,
    Guide,
  }

  public enum AfsRoute
  {
    OneFace,
    Pieces,
  }

  /// <summary>
  /// Auto comes first and is the default here. FillShapeFrom puts Smoothest first, so Auto is 0
  /// here but 1 there, and Smoothest is 1 here but 0 there.
  /// </summary>
  public enum AfsShapeFrom
  {
    Auto,
    Smoothest,
    Round,
    [ShownAs("Flow (side to side)")]
    Flow,
    [ShownAs("Surrounding surface")]
    Surrounding,
  }

  public enum ArcSide
  {
    Outward,
    Inward,
    Straight,
  }

  /// <summary>
  /// Numbered Contact 0, Tangent 1, Curvature 2 and G3 3, and numeric comparisons between members
  /// follow that order.
  /// </summary>
  public enum BlendCurveContinuity
  {
    Contact,
    Tangent,
    Curvature,
    [ShownAs("Torsion (G3)")]
    G3,
  }

  public enum BlendCurveKind
  {
    [ShownAs("Follows the model")]
    Held,
    [ShownAs("Exact curve (fixed)")]
    Exact,
  }

  public enum BlendCurveMode
  {
    [ShownAs("Connect the ends")]
    Connect,
    [ShownAs("Curves along two edges")]
    Between,
  }

  public enum BlendEasing
  {
    Linear,
    EaseIn,
    EaseOut,
    EaseInOut,
  }

  public enum BlendKind
  {
    Line,
    Arc,
    Circle,
    Curve,
  }

  public enum BlendLegs
  {
    [ShownAs("Leg rule")]
    Rule,
    [ShownAs("Even curvature")]
    Even,
  }

  public enum BlendSpacing
  {
    Steps,
    Distance,
  }

  public enum BodyAxis
  {
    SurfaceNormal,
    ModelX,
    ModelY,
    ModelZ,
  }

  public enum BodyCombine
  {
    Add,
    Cut,
    SeparateBodies,
  }

  /// <summary>
  /// None is 0, so every BodyType field, including BodyPlacement.Body, starts as None. None is the
  /// only member marked not browsable.
  /// </summary>
  public enum BodyType
  {
    [Browsable(false)]
    None,
    Sphere,
    Box,
    Cylinder,
    Cone,
    Pyramid,
    Prism,
    Custom,
  }

  /// <summary>
  /// XmlEnum("Cut") makes XmlSerializer write and read Trim as "Cut", so renaming the member leaves
  /// stored text unchanged. Drop is written under its own name.
  /// </summary>
  public enum BorderMode
  {
    Drop,
    [XmlEnum("Cut")]
    Trim,
  }

  public enum CleanKind
  {
    Line,
    Arc,
    Circle,
    Spline,
  }

  public enum ClosedCurves
  {
    AsShapes,
    AsLines,
  }

  public enum CreaseEdge
  {
    Crease,
    Seam,
    Frame,
    Cut,
  }

  public enum CurveType
  {
    Spline,
    Polyline,
  }

  public enum DisplaceOutput
  {
    ReplaceFaces,
    SurfaceBody,
    Solid,
  }

  public enum DisplaceTarget
  {
    [ShownAs("Amplitude (%)")]
    Amplitude,
    [ShownAs("Added height (mm)")]
    Height,
    [ShownAs("Position: push (mm)")]
    Push,
    [ShownAs("Position: twist (°)")]
    Twist,
    [ShownAs("Keep out")]
    KeepOut,
  }

  public enum DxfCurves
  {
    Splines,
    Arcs,
  }

  public enum DxfPosition
  {
    CentredOnOrigin,
    AsInFile,
  }

  public enum DxfUnits
  {
    FromFile,
    Millimetres,
    Centimetres,
    Metres,
    Inches,
  }

  /// <summary>
  /// Internal, so only this assembly can name it.
  /// </summary>
  internal enum EdgeKind
  {
    Convex,
    Concave,
    Smooth,
  }

  /// <summary>
  /// Texts come from Description rather than ShownAs. The number of a member is not its angle:
  /// Along0 is 1, Along45 is 2, and so on up to Along135, which is 6.
  /// </summary>
  public enum EdgeLines
  {
    [Description("Auto (the lines most parallel to the side)")]
    Auto,
    [Description("Lines at 0°")]
    Along0,
    [Description("Lines at 45°")]
    Along45,
    [Description("Lines at 60°")]
    Along60,
    [Description("Lines at 90°")]
    Along90,
    [Description("Lines at 120°")]
    Along120,
    [Description("Lines at 135°")]
    Along135,
  }

  public enum EdgeMeasure
  {
    FaceEdge,
    Margin,
  }

  /// <summary>
  /// One bit per scope: Pattern 1, Displace 2, Geo 4. Both is 1|2 = 3 and All is 3|4 = 7.
  /// Membership is tested with a bitwise AND: All &amp; Geo is 4 (set) and Both &amp; Geo is 0 (not
  /// set). No member is 0, so default(EditorScope) has no name.
  /// </summary>
  [Flags]
  public enum EditorScope
  {
    Pattern = 1,
    Displace = 2,
    Both = Pattern | Displace,
    Geo = 4,
    All = Both | Geo,
  }

  public enum FalloffCurve
  {
    Linear,
    Smooth,
    EaseIn,
    EaseOut,
    [ShownAs("Area (halftone)")]
    Area,
  }

  public enum FillBlendProfile
  {
    [ShownAs("Tension (as before)")]
    Tension,
    [ShownAs("Equal legs")]
    Equal,
    Arc,
  }

  public enum FillConstraintKind
  {
    Curve,
    Point,
    Sketch,
    Edge,
    Vertex,
  }

  /// <summary>
  /// G0 0, G1 1, G2 2, then Free 3. Because Free is last, a numeric comparison ranks it above G2.
  /// </summary>
  public enum FillContinuity
  {
    G0,
    G1,
    G2,
    Free,
  }

  public enum FillJoinKind
  {
    Smooth,
    Corner,
    Dip,
    Tip,
    Kink,
  }

  public enum FillProfile
  {
    Smooth,
    Linear,
    Bell,
    Sharp,
    Plateau,
    Crease,
    Seam,
    [ShownAs("Seam G2")]
    SeamG2,
  }

  public enum FillReference
  {
    Face,
    Mirror,
    Guide,
  }

  /// <summary>
  /// Smoothest is first, so it is this list's default.
  /// </summary>
  public enum FillShapeFrom
  {
    Smoothest,
    Auto,
    [ShownAs("Surrounding surface")]
    Surrounding,
    [ShownAs("Even curvature")]
    EvenCurvature,
    [ShownAs("Flow (side to side)")]
    Flow,
  }

  public enum FlatPlane
  {
    [ShownAs("Front plane")]
    Front,
    [ShownAs("Top plane")]
    Top,
    [ShownAs("Right plane")]
    Right,
    [ShownAs("Custom plane")]
    Custom,
  }

  /// <summary>
  /// AsSet takes 0, so Sphere through Prism get 1 to 6, the same numbers they have in BodyType,
  /// where None also takes 0. BodyType additionally has Custom at 7.
  /// </summary>
  public enum GenBody
  {
    AsSet,
    Sphere,
    Box,
    Cylinder,
    Cone,
    Pyramid,
    Prism,
  }

  public enum GeoBorder
  {
    Trim,
    DropCells,
    ClipCells,
    Cut,
  }

  public enum GeoBorderShown
  {
    [ShownAs("Whole cells")]
    WholeCells,
    [ShownAs("Cut at margin")]
    CutAtMargin,
  }

  /// <summary>
  /// The four members have the same names and numbers as the first four of GeoLatticeType, Square 0
  /// to Diamond 3.
  /// </summary>
  public enum GeoCellShape
  {
    Square,
    Hex,
    Triangle,
    Diamond,
  }

  public enum GeoKind
  {
    Tiles,
    CustomTile,
    Creases,
  }

  public enum GeoLatticeType
  {
    Square,
    Hex,
    Triangle,
    Diamond,
    Voronoi,
    Strips,
    /// <summary>
    /// Sketch is not browsable but still holds 6, so Rings is 7, Spiral 8 and Sunflower 9. Removing
    /// Sketch would renumber all three.
    /// </summary>
    [Browsable(false)]
    Sketch,
    Rings,
    Spiral,
    Sunflower,
  }

  public enum GeoModelCell
  {
    Triangle,
    Hexagon,
  }

  public enum GeoOutput
  {
    SurfaceBody,
    Solid,
  }

  /// <summary>
  /// Expression carries the text "Formula". Custom (6) is not browsable, and FlatPanels follows at
  /// 7.
  /// </summary>
  public enum GeoProfile
  {
    Linear,
    Round,
    Hollow,
    Smooth,
    Pillow,
    [ShownAs("Formula")]
    Expression,
    [Browsable(false)]
    Custom,
    [ShownAs("Flat panels")]
    FlatPanels,
  }

  public enum GeoRingCentre
  {
    Cap,
    Point,
    Flat,
  }

  public enum GeoRingPattern
  {
    Triangles,
    Quads,
    Bricks,
  }

  public enum GeoSizeBy
  {
    [ShownAs("Cell size")]
    CellSize,
    Frequency,
  }

  /// <summary>
  /// The position and keep-out members carry the same texts as in ModifierTarget and
  /// DisplaceTarget, but different numbers. Push is 8 here, 7 in ModifierTarget, 2 in
  /// DisplaceTarget and 1 in PositionKind. A numeric cast therefore changes the meaning:
  /// ModifierTarget.Push cast to GeoTarget gives Scale.
  /// </summary>
  public enum GeoTarget
  {
    [ShownAs("Height (%)")]
    Height,
    [ShownAs("Added height (mm)")]
    HeightMm,
    TopSize,
    [ShownAs("Apex shift X")]
    ApexX,
    [ShownAs("Apex shift Y")]
    ApexY,
    [ShownAs("Thin out (%)")]
    Visibility,
    [ShownAs("Layer (mm, every point)")]
    Layer,
    [ShownAs("Tile scale (%)")]
    Scale,
    [ShownAs("Position: push (mm)")]
    Push,
    [ShownAs("Position: twist (°)")]
    Twist,
    [ShownAs("Position: follow (%)")]
    Follow,
    [ShownAs("Keep out")]
    KeepOut,
  }

  public enum GrowthKind
  {
    Labyrinth,
    Spots,
    Coral,
    Net,
    Worms,
  }

  public enum ImageSource
  {
    File,
    Generated,
  }

  /// <summary>
  /// G2 is 0, so default(JoinClass) is G2, and Unmeasured is 5.
  /// </summary>
  public enum JoinClass
  {
    G2,
    G1,
    G0,
    Sharp,
    Gap,
    Unmeasured,
  }

  public enum LatticeLayout
  {
    Even,
    Geodesic,
  }

  public enum LegProfile
  {
    Equal,
    Arc,
  }

  public enum LicenseModule
  {
    Patterns,
    Surfacing,
    Sketching,
  }

  /// <summary>
  /// Licensed 0 and Trial 1 line up with ModuleAccess. At 2, however, this list has TrialOver while
  /// ModuleAccess has CheckOverdue, which is 3 here.
  /// </summary>
  public enum LicenseStatus
  {
    Licensed,
    Trial,
    TrialOver,
    CheckOverdue,
  }

  public enum MappingMode
  {
    UV,
    Flatten,
    Projection,
    Cylindrical,
    /// <summary>
    /// OnModel is 4 and is marked not browsable. IProjectionSettings.Mode can still return it.
    /// </summary>
    [Browsable(false)]
    OnModel,
  }

  public enum MappingOrientation
  {
    FaceU,
    UpY,
    UpZ,
    UpX,
    LongestHorizontal,
  }

  public enum ModelAxis
  {
    X,
    Y,
    Z,
    /// <summary>
    /// The texts use the Unicode minus sign, not a hyphen.
    /// </summary>
    [ShownAs("−X")]
    MinusX,
    [ShownAs("−Y")]
    MinusY,
    [ShownAs("−Z")]
    MinusZ,
  }

  public enum ModifierCombine
  {
    Auto,
    Multiply,
    Add,
    Min,
    Max,
    Override,
    MaskOnly,
  }

  public enum ModifierTarget
  {
    Size,
    Rotation,
    [ShownAs("Thin out (%)")]
    Visibility,
    [ShownAs("Normal offset")]
    Offset,
    [ShownAs("Height / depth")]
    Depth,
    Spacing,
    Mix,
    [ShownAs("Position: push (mm)")]
    Push,
    [ShownAs("Position: twist (°)")]
    Twist,
    [ShownAs("Position: follow (%)")]
    Follow,
    [ShownAs("Keep out")]
    KeepOut,
  }

  public enum ModuleAccess
  {
    Licensed,
    Trial,
    CheckOverdue,
    NotLicensed,
  }

  public enum OutlinePoints
  {
    Outline,
    Inside,
    Both,
  }

  public enum OverlapRule
  {
    Allow,
    Remove,
    Shrink,
    Grow,
    PushApart,
  }

  public enum PagePicture
  {
    Distance,
    Angle,
    Width,
    Depth,
    Thickness,
  }

  /// <summary>
  /// Internal. Presets is 0 and SourcePolygon is 30.
  /// </summary>
  internal enum PanelGlyph
  {
    Presets,
    File,
    Fit,
    FitView,
    Generator,
    Modifier,
    KeepOut,
    Follow,
    Remove,
    Up,
    Down,
    Image,
    Creases,
    Sketch,
    Paint,
    Eye,
    EyeOff,
    Duplicate,
    SourcePoint,
    SourceLine,
    SourceCurve,
    SourceGradient,
    SourceEdge,
    SourceNoise,
    SourceFormula,
    SourcePart,
    SourceGenCurves,
    Recipe,
    SourceCircle,
    SourceRect,
    SourcePolygon,
  }

  public enum PartingShapes
  {
    [ShownAs("Leave out")]
    LeaveOut,
    [ShownAs("Trim there")]
    Trim,
  }

  public enum PathEdgeSpacing
  {
    AsChain,
    Spacing,
    Count,
  }

  public enum PathEnds
  {
    BothEnds,
    Leftover,
    Centred,
  }

  public enum PathJoints
  {
    Ignore,
    SharpCorners,
    EveryVertex,
  }

  public enum PathOutput
  {
    Bodies,
    SketchPoints,
  }

  public enum PathRampOver
  {
    WholeChain,
    EachEdge,
  }

  public enum PathRampShape
  {
    StartToEnd,
    Middle,
    Formula,
  }

  public enum PathRampTarget
  {
    Size,
    Spacing,
    NormalOffset,
    InwardOffset,
    Rotation,
  }

  public enum PathSpacing
  {
    Spacing,
    Count,
  }

  public enum PathUp
  {
    FaceNormal,
    OtherFace,
    Bisector,
    NearestFace,
    SketchPlane,
    ModelX,
    ModelY,
    ModelZ,
  }

  /// <summary>
  /// Sketch carries the text "Curves", but XmlSerializer honours only XmlEnum, so it writes
  /// "Sketch".
  /// </summary>
  public enum PatternKind
  {
    Pattern,
    Body,
    [ShownAs("Curves")]
    Sketch,
    Path,
  }

  /// <summary>
  /// Radial carries the text "Rings" and Spiral carries "Sunflower". GeoLatticeType has separate
  /// members with those names, numbered 7 and 9.
  /// </summary>
  public enum PatternLayout
  {
    SquareGrid,
    HexGrid,
    Voronoi,
    Staggered,
    [ShownAs("Rings")]
    Radial,
    [ShownAs("Sunflower")]
    Spiral,
    Random,
    Generative,
    TriangleGrid,
    RingGrid,
  }

  public enum PointRotation
  {
    Fixed,
    AlongCurve,
    AcrossCurve,
  }

  public enum PositionKind
  {
    None,
    Push,
    Twist,
    Follow,
  }

  public enum PreviewMode
  {
    [ShownAs("Fast (mesh)")]
    Fast,
    Full,
    None,
  }

  public enum ProjectionDirection
  {
    FaceNormal,
    ModelX,
    ModelY,
    ModelZ,
    CustomPlane,
  }

  /// <summary>
  /// None is 0, so a default PullFail is None.
  /// </summary>
  public enum PullFail
  {
    None,
    FacesAway,
    TooSteep,
    AcrossParting,
    TooSmall,
    Blocked,
    NotBuilt,
    BodyShape,
  }

  public enum PullLowering
  {
    [ShownAs("Whole cell")]
    WholeCell,
    [ShownAs("Per point")]
    PerPoint,
  }

  public enum ReliefRaise
  {
    [ShownAs("Surface normal")]
    Normal,
    [ShownAs("Pull direction")]
    Pull,
  }

  public enum ReliefWalls
  {
    [ShownAs("Follow surface")]
    NormalToSurface,
    [ShownAs("Straight")]
    Parallel,
  }

  public enum RenderAxis
  {
    X,
    Y,
    Z,
  }

  public enum RenderQuality
  {
    Coarse,
    Medium,
    Fine,
    Custom,
  }

  /// <summary>
  /// Millimetre is 0 here, while DxfUnits.Millimetres is 1 because FromFile takes 0 there.
  /// </summary>
  public enum RenderUnit
  {
    Millimetre,
    Centimetre,
    Metre,
    Inch,
  }

  public enum RingsAxis
  {
    [ShownAs("Automatic")]
    Auto,
    ModelX,
    ModelY,
    ModelZ,
  }

  public enum RunKind
  {
    Curve,
    Line,
    Arc,
  }

  public enum ScatterLayout
  {
    Even,
    [ShownAs("Rows around an axis")]
    Rings,
    Geodesic,
  }

  /// <summary>
  /// None takes 0, so Circle, Polygon and Slot are 1 to 3 here but 0 to 2 in ShapeType.
  /// </summary>
  public enum SecondShapeType
  {
    None,
    Circle,
    Polygon,
    Slot,
  }

  public enum ShapeFate
  {
    Kept,
    OutsideFace,
    Border,
    KeepOut,
    Hidden,
    Overlap,
  }

  public enum ShapeMix
  {
    Morph,
    Pick,
  }

  public enum ShapeOutput
  {
    Sketch3D,
    Emboss,
    Deboss,
    SplitLine,
  }

  public enum ShapeType
  {
    Circle,
    Polygon,
    Slot,
    Point,
    Custom,
    Cell,
  }

  public enum SizeTaper
  {
    Constant,
    AlongCurve,
    AcrossCurves,
  }

  public enum SketchSource
  {
    Sketch,
    Generators,
  }

  public enum StrokeCorners
  {
    Round,
    Sharp,
  }

  public enum StrokeEnds
  {
    Round,
    Square,
    Flat,
  }

  public enum StrokeTaper
  {
    None,
    Start,
    End,
    BothEnds,
  }

  public enum StrokeTaperShape
  {
    Leaf,
    Wedge,
  }

  public enum SurfaceQuantity
  {
    Curvature,
    Draft,
    [ShownAs("Position along axis")]
    Height,
    Distance,
  }

  public enum TextAlign
  {
    Left,
    Centre,
    Right,
  }

  public enum TextStyle
  {
    Regular,
    Bold,
    Italic,
    BoldItalic,
  }

  public enum TextureKind
  {
    Noise,
    Ridged,
    Cells,
    CellEdges,
    Leather,
    Stipple,
    Wood,
    Brushed,
    Knurl,
    CrossHatch,
    Formula,
    /// <summary>
    /// Labyrinth to Worms (11 to 15) follow the order of GrowthKind, so each of them equals its
    /// GrowthKind value plus 11.
    /// </summary>
    Labyrinth,
    Spots,
    Coral,
    Net,
    Worms,
  }

  /// <summary>
  /// LowerToFit is the default. BuildAnyway is 2 here but 1 in UnfitShapes.
  /// </summary>
  public enum UnfitRelief
  {
    [ShownAs("Lower to fit")]
    LowerToFit,
    [ShownAs("Fade out")]
    FadeOut,
    [ShownAs("Build anyway")]
    BuildAnyway,
  }

  public enum UnfitShapes
  {
    [ShownAs("Leave out")]
    LeaveOut,
    [ShownAs("Build anyway")]
    BuildAnyway,
  }

  public enum WrapOutput
  {
    SurfaceBody,
    Solid,
  }
}
