/*
 * Holds every input of the Wrap feature as public properties. A property grid reads them through
 * their attributes: Category, DisplayName, Description, ShowWhen and Browsable. XmlSerializer
 * saves them. Read-only members such as SourceOnFront, SourceOriginLocal, MapsExactUp,
 * MapsExactEdges and CutTurnDeg are derived from the stored fields, and MapperSettings copies the
 * mapping fields into a PatternSettings. ToXml first stamps the lowest Version that still
 * expresses the values, and FromXml checks the XML against 7 before reading it. Clone round-trips
 * through both methods, so members marked XmlIgnore are not carried into a copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>All the Wrap feature's inputs in one object, same design as <see cref="UnwrapSettings"/>.
    /// XML-serializable.</summary>
    [TypeDescriptionProvider(typeof(ShowWhenProvider))]
    public class WrapSettings : IProjectionSettings
    {
        /// <summary>
        /// The leading digit sets the order of the groups when categories are sorted by name.
        /// </summary>
        public const string MappingCat = "1 Mapping";
        public const string SourceCat = "2 Source";
        public const string PlacementCat = "3 Placement";
        public const string RepeatCat = "4 Repeat";
        public const string OutputCat = "5 Output";
        public const string QualityCat = "6 Quality";
        /// <summary>
        /// This matches the highest Version that ToXml writes and the limit that FromXml passes to
        /// SettingsVersion.Check.
        /// </summary>
        public const int CurrentVersion = 7;

        /// <summary>What is made of it on the model: the wrapped body beside the part, or added to the part (cut, or
        /// sewn in along its closed loops).</summary>
        [Category(OutputCat), DisplayName("Output")]
        [Description("SurfaceBody: the wrapped body beside the part. Solid: into the target's solid — a solid source (a block, a relief) is added (cut out with 'Flip height'); " +
            "a sheet source that covers the target faces (an Unwrap flat with a split line, e.g. text) is sewn in place of them. " +
            "If that does not work, the part stays and the wrapped body is added (the status says why). Fixed when the feature is inserted.")]
        public WrapOutput Output { get; set; }

        // ---- Placement on the target faces ----

        [Category(PlacementCat), DisplayName("Offset X (mm)")]
        [Description("Moves the source on the faces (drag in the canvas).")]
        public double OffsetX { get; set; }

        [Category(PlacementCat), DisplayName("Offset Y (mm)")]
        [Description("Moves the source on the faces (drag in the canvas).")]
        public double OffsetY { get; set; }

        /// <summary>
        /// Stored in degrees. WrapPlacement converts the value to radians and turns the scaled
        /// source about the mapping origin.
        /// </summary>
        [Category(PlacementCat), DisplayName("Rotation (°)"), PictureLabel(PagePicture.Angle),
         Description("Turns the source on the faces (Ctrl+wheel in the canvas).")]
        public double Rotation { get; set; }

        /// <summary>
        /// WrapPlacement negates its height scale when this is set, so heights go the other way
        /// from the faces.
        /// </summary>
        [Category(PlacementCat), DisplayName("Flip height"), AsReverseButton,
         Description("Height into the faces instead of out of them.")]
        public bool FlipHeight { get; set; }

        // ---- Repeats (a pattern of the wrap) ----

        [Category(RepeatCat), DisplayName("Repeat along X"), RefreshProperties(RefreshProperties.All),
         Description("Repeat the source along the mapping's X (on a closed surface: all the way around, fitted so a whole number fits).")]
        public bool RepeatX { get; set; }

        /// <summary>
        /// Zero or a negative value means the scaled source width. On a closed surface
        /// WrapPlacement replaces the pitch with period divided by count.
        /// </summary>
        [Category(RepeatCat), DisplayName("Pitch X (mm)"), ShowWhen("RepeatX", true),
         Description("Distance between the repeats along X, on the faces; 0 = the source's own width (touching).")]
        public double PitchX { get; set; }

        /// <summary>
        /// RefreshProperties.All makes the grid redraw when this changes, so PitchY's ShowWhen can
        /// show or hide it.
        /// </summary>
        [Category(RepeatCat), DisplayName("Repeat along Y"), RefreshProperties(RefreshProperties.All),
         Description("Repeat the source along the mapping's Y.")]
        public bool RepeatY { get; set; }

        [Category(RepeatCat), DisplayName("Pitch Y (mm)"), ShowWhen("RepeatY", true),
         Description("Distance between the repeats along Y, on the faces; 0 = the source's own height (touching).")]
        public double PitchY { get; set; }

        // ---- The mapping (how the faces are flattened) ----

        [Category(MappingCat), DisplayName("Even spacing around"), ShowWhen("Mode", MappingMode.Cylindrical),
         Description("Cylindrical only: spaced evenly along the section at every height — for oval or flattened bottles. Off: by the angle around the axis, so shapes come out squeezed where the wall is near the axis and stretched where it is far. " +
             "The count around stays the same at every height either way.")]
        public bool EvenAround { get; set; }

        [Category(MappingCat), DisplayName("Keep shapes"), ShowWhen("Mode", MappingMode.Cylindrical),
         Description("Cylindrical only: the source keeps its proportions at every height (as Unwrap's Keep shapes: use the same setting as the flat it was modelled on). " +
             "Off: a narrower part squeezes it sideways and a sloping wall stretches it.")]
        public bool KeepShapes { get; set; }

        [Category(MappingCat), DisplayName("Projection direction"), ShowWhen("Mode", MappingMode.Projection),
         Description("Projection only: the direction the faces are seen from (the flat lies on a plane across it). FaceNormal = the faces' normal at their centre; ModelX / Y / Z = along that axis, seen from its + side; Custom plane = along the normal of a reference plane or planar face picked in the box below.")]
        public ProjectionDirection Direction { get; set; }

        [Category(MappingCat), DisplayName("Reverse direction"), ShowWhen("Mode", MappingMode.Projection),
         ShowWhen("Direction", ProjectionDirection.ModelX, ProjectionDirection.ModelY, ProjectionDirection.ModelZ, ProjectionDirection.CustomPlane), AsReverseButton,
         Description("Projection: seen from the other side (the faces on the far side are hit first).")]
        public bool ReverseDirection { get; set; }

        // Browsable(false): never drawn; the plane's normal is picked in the page's plane box.
        [Browsable(false)] public double PlaneNormalX { get; set; }
        /// <summary>
        /// These are not drawn but are still written to the XML, since they carry no XmlIgnore.
        /// </summary>
        [Browsable(false)] public double PlaneNormalY { get; set; }
        [Browsable(false)] public double PlaneNormalZ { get; set; }

        /// <summary>The wrap: Fast (a light mesh), Full preview (waits until you stop, Esc cancels), None.</summary>
        [DisplayName("Preview")]
        [XmlIgnore, Description("Fast: a light mesh on the model right after each change (the feature's own points, without its surfaces). " +
            "Full: the real result after each change (waits until you stop; Esc cancels). None: nothing until OK. 'Full preview now' builds the real result once — it shows what the mesh cannot (gaps, a solid that does not close), and OK then takes that build.")]
        public PreviewMode Preview
        {
            // The value lives in PreviewChoice rather than in this object. Together with
            // XmlIgnore, this means it is never saved and is not copied by Clone.
            get { return PreviewChoice.Mode; }
            set { PreviewChoice.Mode = value; }
        }

        // ---- Source ----

        // The source's MAPPING ORIGIN in the model (mm): the mapping plane's point at (0,0) — a 2-D source lies on it
        // (z 0), a 3-D source's height is measured from Z = this value. 0/0/0 = the Front plane's origin.
        [Category(SourceCat), DisplayName("Source origin X (mm)"),
         Description("Where the source's mapping origin lies in the model: 0 / 0 / 0 = the Front plane's origin (the source modelled on the Front plane); an Unwrap flat's origin when it is modelled on that flat (set from it).")]
        public double SourceOriginX { get; set; }

        /// <summary>
        /// Like X, this is in millimetres in model coordinates. SourceOriginLocal turns the three
        /// values into the source's own frame.
        /// </summary>
        [Category(SourceCat), DisplayName("Source origin Y (mm)"), Description("See Source origin X.")]
        public double SourceOriginY { get; set; }

        [Category(SourceCat), DisplayName("Source origin Z (mm)"),
         Description("See Source origin X: the height is measured from Z = this value.")]
        public double SourceOriginZ { get; set; }

        // The source's local axes in the model. Default = the Front plane's: no rotation. Browsable(false): not drawn.
        [Browsable(false)] public double SourceAxisXX { get; set; } = 1.0;
        /// <summary>
        /// XX and YY default to 1 and the rest to 0, giving the Front plane's axes, for which
        /// SourceOnFront is true.
        /// </summary>
        [Browsable(false)] public double SourceAxisXY { get; set; }
        [Browsable(false)] public double SourceAxisXZ { get; set; }
        [Browsable(false)] public double SourceAxisYX { get; set; }
        [Browsable(false)] public double SourceAxisYY { get; set; } = 1.0;
        [Browsable(false)] public double SourceAxisYZ { get; set; }

        /// <summary>Sets the source's own axes in the model from a frame's X and Y.</summary>
        public void SetSourceAxes(FlatFrame f)
        {
            // Only the frame's axes are copied. Its origin is not taken; the origin is held
            // separately in SourceOriginX/Y/Z.
            SourceAxisXX = f.X.X; SourceAxisXY = f.X.Y; SourceAxisXZ = f.X.Z;
            SourceAxisYX = f.Y.X; SourceAxisYY = f.Y.Y; SourceAxisYZ = f.Y.Z;
        }

        /// <summary>True while the source's axes are the Front plane's (X = +X model, Y = +Y model): the mapping is the
        /// model's own frame, the identity transform.</summary>
        [Browsable(false), XmlIgnore]
        public bool SourceOnFront
        {
            // The comparisons are exact, so even a rounding-sized deviation counts as off the
            // Front plane. That makes ToXml write a version of at least 5 and routes SourceLocal
            // through SourceAxes.
            get { return SourceAxisXX == 1.0 && SourceAxisXY == 0 && SourceAxisXZ == 0 &&
                         SourceAxisYX == 0 && SourceAxisYY == 1.0 && SourceAxisYZ == 0; }
        }

        // The source's frame as a FlatFrame: at the model's origin, its own axes.
        public FlatFrame SourceAxes() { return new FlatFrame(new Vec3(0, 0, 0),
            new Vec3(SourceAxisXX, SourceAxisXY, SourceAxisXZ), new Vec3(SourceAxisYX, SourceAxisYY, SourceAxisYZ)); }

        // A model point in the source's local frame.
        public Vec3 SourceLocal(Vec3 p) { return SourceOnFront ? p : SourceAxes().Local(p); }

        /// <summary>The mapping's origin as a point in the SOURCE's own frame.</summary>
        [Browsable(false), XmlIgnore]
        public Vec3 SourceOriginLocal
        {
            // With the default axes the point passes through unchanged, so an origin of (10, 20,
            // 5) stays (10, 20, 5).
            get { return SourceLocal(new Vec3(SourceOriginX, SourceOriginY, SourceOriginZ)); }
        }

        // The source's in-plane extent, measured at Scale 1 (0 = not known yet). Browsable(false): never drawn.
        [Browsable(false)] public double SourceMinX { get; set; }
        /// <summary>
        /// WrapPlacement multiplies these extents by Scale to get the copy size and the repeat
        /// pitch. While all four are zero, a zero pitch gives no repeats.
        /// </summary>
        [Browsable(false)] public double SourceMinY { get; set; }
        [Browsable(false)] public double SourceMaxX { get; set; }
        [Browsable(false)] public double SourceMaxY { get; set; }

        // Flatten only: lengths along each mapping axis are kept.
        [Browsable(false)] public bool TrueLengths { get; set; }

        /// <summary>
        /// The stored flag. It only counts for versioning through MapsExactUp, which also requires
        /// Flatten and an axis-up orientation.
        /// </summary>
        [Browsable(false)] public bool ExactUp { get; set; }

        // Exact up applies to Flatten with an axis-up orientation only.
        [Browsable(false), XmlIgnore] public bool MapsExactUp
        {
            get { return ExactUp && Mode == MappingMode.Flatten && (Orientation == MappingOrientation.UpX ||
                                                                     Orientation == MappingOrientation.UpY ||
                                                                     Orientation == MappingOrientation.UpZ); }
        }

        /// <summary>
        /// As with ExactUp, the flag is stored even when the mode ignores it; MapsExactEdges is
        /// what decides whether it counts.
        /// </summary>
        [Browsable(false)] public bool ExactEdges { get; set; }   // Flatten only
        [Browsable(false), XmlIgnore] public bool MapsExactEdges
        {
            get { return ExactEdges && Mode == MappingMode.Flatten; }
        }

        /// <summary>
        /// Builds the mapper's input. The raw ExactUp and ExactEdges flags are passed as stored,
        /// CutTurnDeg is passed already derived (0 outside Cylindrical), and the projection plane
        /// fields are added by ProjectionPlane.CopyTo.
        /// </summary>
        public PatternSettings MapperSettings()
        {
            var s = new PatternSettings
            {
                Mode = Mode,
                Orientation = Orientation,
                EvenAround = EvenAround,
                KeepShapes = KeepShapes,
                CutTurnDeg = CutTurnDeg,
                TrueLengths = TrueLengths,
                ExactUp = ExactUp,
                ExactEdges = ExactEdges,
            };
            ProjectionPlane.CopyTo(this, s);
            return s;
        }

        // ---- Fields not shown on the page ----

        // XML format versions: 2 = names in the feature; 3 = a cut turn; 4 = True lengths (Flatten); 5 = source axes;
        // 6 = exact up; 7 = exact edges.
        [XmlAttribute("version"), Browsable(false)] public int Version { get; set; }

        /// <summary>How far the cut runs from the axis's front (+Z) side around the axis: (CutAt - 180)
        /// mod 360 in (−180, 180]; 0 outside Cylindrical.</summary>
        [Browsable(false), XmlIgnore]
        public double CutTurnDeg
        {
            // Examples: CutAt 180 gives 0, CutAt 270 gives 90, CutAt 90 gives −90, and CutAt 540
            // gives 0.
            get
            {
                if (Mode != MappingMode.Cylindrical) return 0;
                return Math.IEEERemainder(CutAtDeg - 180.0, 360.0);
            }
        }

        /// <summary>
        /// Not saved to XML, yet it raises the written version to 2 when set. A settings object
        /// restored from XML, or cloned, starts with it false.
        /// </summary>
        [XmlIgnore, Browsable(false)] public bool NamesInFeature { get; set; }

        /// <summary>
        /// Tests run from the newest format down, so the first matching feature wins. For example,
        /// Cylindrical with CutAt 90, Front axes and no newer flags writes version 3. TrueLengths
        /// only counts under Flatten.
        /// </summary>
        public string ToXml()
        {
            // The lowest format that still means exactly these settings.
            Version = MapsExactEdges ? 7 : MapsExactUp ? 6 : !SourceOnFront ? 5 :
                      TrueLengths && Mode == MappingMode.Flatten ? 4 :
                      Math.Abs(CutTurnDeg) > 1e-9 ? 3 : NamesInFeature ? 2 : 1;
            using (var w = new StringWriter())
            {
                Serializer.Serialize(w, this);
                return w.ToString();
            }
        }

        /// <summary>
        /// Built once and shared by every instance, because building an XmlSerializer for a type is
        /// costly.
        /// </summary>
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(WrapSettings));

        public static WrapSettings FromXml(string xml)
        {
            // The XML, the limit 7 and the feature's name are handed to SettingsVersion.Check
            // before anything is deserialised.
            SettingsVersion.Check(xml, 7, "Surface Wrap");
            using (var r = new StringReader(xml))
                return (WrapSettings)Serializer.Deserialize(r);
        }

        /// <summary>
        /// Deep copy through the XML. This also re-stamps Version on the original, and XmlIgnore
        /// members such as NamesInFeature return to their defaults in the copy.
        /// </summary>
        public WrapSettings Clone() { return FromXml(ToXml()); }

        // ---- placement on the faces ----

        [Browsable(false)] public string FaceSignature { get; set; } = "";

        /// <summary>
        /// WrapPlacement treats zero or negative values as 1.
        /// </summary>
        [Category(PlacementCat), DisplayName("Scale"),
         Description("Scales the source's size on the faces, its height too (Shift+wheel in the canvas).")]
        public double Scale { get; set; } = 1.0;

        /// <summary>
        /// This multiplies on top of Scale. With Scale 2 and Height scale 0.5, heights keep their
        /// size.
        /// </summary>
        [Category(PlacementCat), DisplayName("Height scale"),
         Description("Scales the height (Z) on top of Scale: 0.5 = half as high.")]
        public double HeightScale { get; set; } = 1.0;

        [Category(MappingCat), DisplayName("Mapping"), Description("How the target faces are laid flat: UV (one face), Flatten (several connected faces), " +
            "Projection, Cylindrical (vases, tubes).")]
        public MappingMode Mode { get; set; } = MappingMode.Flatten;

        [Category(MappingCat), DisplayName("Orientation"), Description("How the flat faces are turned: UpY / UpZ / UpX = that model axis up, LongestHorizontal, FaceU.")]
        public MappingOrientation Orientation { get; set; } = MappingOrientation.UpY;

        /// <summary>
        /// The default of 180 makes CutTurnDeg 0, so it adds nothing to the written version.
        /// </summary>
        [Category(MappingCat), DisplayName("Cut at (°)"), ShowWhen("Mode", MappingMode.Cylindrical),
         Description("Cylindrical only, faces that go all the way around: where they are cut open, as an angle around the axis from the front (+Z) — 180 = the back. The yellow line on the part shows it. x = 0 lies opposite the cut.")]
        public double CutAtDeg { get; set; } = 180.0;

        [Category(MappingCat), DisplayName("Plane"), ReadOnly(true), ShowWhen("Mode", MappingMode.Projection), ShowWhen("Direction", ProjectionDirection.CustomPlane),
         Description("The plane whose normal is the projection direction (pick it in the box below). A reference plane is read again at every rebuild; a planar face's direction is stored as it was when picked.")]
        public string PlaneName { get; set; } = "";

        /// <summary>
        /// Sampling spacing in millimetres; the description caps the count at 150 points per
        /// direction.
        /// </summary>
        [Category(QualityCat), DisplayName("Surface grid (mm)"),
         Description("Spacing of the points each source face is sampled with (at most 150 per direction).")]
        public double Resolution { get; set; } = 1.0;

        [Category(QualityCat), DisplayName("Edge points (mm)"),
         Description("Largest step along the source's edges (curved target faces need dense points).")]
        public double EdgeSample { get; set; } = 0.5;   // largest step along the source's edges

        [Category(QualityCat), DisplayName("Frame grid (mm)"),
         Description("The target faces are evaluated on a grid of this spacing and interpolated in between (fast; 1 mm keeps R 30 mm faces within ~4 µm, 0.5 mm within ~1 µm).")]
        public double FrameGrid { get; set; } = 1.0;    // target faces: evaluated on this grid, bilinear in between

        /// <summary>
        /// Read-only in the grid; the value is set when a body is picked in the page's box.
        /// </summary>
        [Category(SourceCat), DisplayName("Source body"), ReadOnly(true),
         Description("The body picked in the page's Source body box.")]
        public string SourceName { get; set; } = "";

        [Category(SourceCat), DisplayName("Unwrap flat"), ReadOnly(true),
         Description("The Unwrap feature the source is modelled on (found when the body is picked): its origin, mode and orientation are used and read again at every rebuild, so moving or changing the flat keeps the wrap where it was modelled.")]
        public string SourceUnwrap { get; set; } = "";

        // The source's outline curves (the page's outline preview draws from them).
        [Browsable(false)] public List<ShapeCurve> Footprint { get; set; } = new List<ShapeCurve>();

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor. Property initialisers supply the
        /// defaults for any element missing from the XML.
        /// </summary>
        public WrapSettings() { }
    }
}
