/*
 * Holds every input of the Surface Displace feature as public properties: the mapping of the faces,
 * the image (a file or a generated texture), its height, its placement on the faces, the edge fade,
 * the output, the quality, the paint map and the pull direction. The page builds its groups from
 * the Category, DisplayName, Description and ShowWhen attributes, and XmlSerializer saves them in
 * the feature. ToXml stamps the lowest Version that expresses the values, FromXml checks it first,
 * and Clone round-trips through both. ApplyLook takes only the image and its height from a preset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>All the Surface Displace feature's inputs in one object, same design as <see cref="WrapSettings"/>.
    /// XML-serializable.</summary>
    [TypeDescriptionProvider(typeof(ShowWhenProvider))]
    public class DisplaceSettings : IProjectionSettings
    {
        /// <summary>
        /// The number in front of each category name orders the groups. Compared as text, "65 Pull
        /// direction" falls after "6 Output" (a space sorts before a digit) and before "7 Quality",
        /// so the pull group sits between output and quality wherever the groups are sorted by
        /// name.
        /// </summary>
        public const string MappingCat = "1 Mapping";
        public const string ImageCat = "2 Image";
        public const string HeightCat = "3 Height";
        public const string PlacementCat = "4 Placement";
        public const string EdgesCat = "5 Edges";
        public const string OutputCat = "6 Output";
        public const string QualityCat = "7 Quality";
        public const string PaintCat = "8 Paint map";
        public const string PullCat = "65 Pull direction";
        // 2 = names in the feature.
        public const int CurrentVersion = 2;

        // ---- The mapping (how the faces are laid flat) ----

        [Category(MappingCat), DisplayName("Mapping"), RefreshProperties(RefreshProperties.All),
         Description("How the faces are laid flat: UV (one face), Flatten (several connected faces), Projection, Cylindrical (vases, tubes).")]
        public MappingMode Mode { get; set; } = MappingMode.Flatten;

        /// <summary>
        /// Orientation has no ShowWhen, so it is listed for every mapping mode, not only Flatten.
        /// </summary>
        [Category(MappingCat), DisplayName("Orientation"),
         Description("How the flat faces are turned: UpY / UpZ / UpX = that model axis up, LongestHorizontal, FaceU.")]
        public MappingOrientation Orientation { get; set; } = MappingOrientation.UpY;

        [Category(MappingCat), DisplayName("Mirror"),
         Description("Flips the image left–right on the faces (when it comes out mirrored, or to read it from the other side).")]
        public bool Mirror { get; set; }

        /// <summary>
        /// ShowWhen only decides whether the row is listed. The value is still a public read/write
        /// property, so XmlSerializer saves it whatever the mode.
        /// </summary>
        [Category(MappingCat), DisplayName("Even spacing around"), ShowWhen("Mode", MappingMode.Cylindrical),
         Description("Cylindrical only: spaced evenly along the section at every height — for oval or flattened bottles. Off: by the angle around the axis.")]
        public bool EvenAround { get; set; }

        [Category(MappingCat), DisplayName("Keep shapes"), ShowWhen("Mode", MappingMode.Cylindrical),
         Description("Cylindrical only: the image keeps its proportions at every height. Off: a narrower part squeezes it sideways and a sloping wall stretches it.")]
        public bool KeepShapes { get; set; }

        [Category(MappingCat), DisplayName("Projection direction"), ShowWhen("Mode", MappingMode.Projection),
         Description("Projection only: the direction the faces are seen from. FaceNormal = the faces' normal at their centre; ModelX / Y / Z = along that axis; Custom plane = along the normal of a plane picked in the box below.")]
        public ProjectionDirection Direction { get; set; }

        /// <summary>
        /// This property carries two ShowWhen conditions: Projection mode, and the axis or plane
        /// directions. The list of directions leaves out FaceNormal, so FaceNormal gets no reverse
        /// button.
        /// </summary>
        [Category(MappingCat), DisplayName("Reverse direction"), ShowWhen("Mode", MappingMode.Projection),
         ShowWhen("Direction", ProjectionDirection.ModelX, ProjectionDirection.ModelY, ProjectionDirection.ModelZ, ProjectionDirection.CustomPlane), AsReverseButton,
         Description("Projection: seen from the other side.")]
        public bool ReverseDirection { get; set; }

        /// <summary>
        /// ReadOnly keeps the name from being typed on the page; it is set by picking a plane. The
        /// empty default keeps the value from being null when it is written to XML.
        /// </summary>
        [Category(MappingCat), DisplayName("Plane"), ReadOnly(true), ShowWhen("Mode", MappingMode.Projection), ShowWhen("Direction", ProjectionDirection.CustomPlane),
         Description("The plane whose normal is the projection direction (pick it in the box below).")]
        public string PlaneName { get; set; } = "";

        /// <summary>
        /// Browsable(false) hides the plane normal's components from the page, but they are not
        /// XmlIgnore, so they are saved with the feature alongside PlaneName.
        /// </summary>
        [Browsable(false)] public double PlaneNormalX { get; set; }
        [Browsable(false)] public double PlaneNormalY { get; set; }
        [Browsable(false)] public double PlaneNormalZ { get; set; }

        /// <summary>The preview while the page is open; shared by every editor, never saved.</summary>
        [DisplayName("Preview")]
        [XmlIgnore, Description(PreviewChoice.Description)]
        public PreviewMode Preview
        {
            // Get and set go to the static PreviewChoice.Mode, so setting it on one settings
            // object changes it for every other one. XmlIgnore keeps it out of ToXml and therefore
            // out of Clone.
            get { return PreviewChoice.Mode; }
            set { PreviewChoice.Mode = value; }
        }

        // ---- The image ----

        [Category(ImageCat), DisplayName("Source"), RefreshProperties(RefreshProperties.All),
         Description("File: a loaded image (black = 0, white = full amplitude). Generated: a texture made from the settings below.")]
        public ImageSource Source { get; set; }

        /// <summary>
        /// The name is read-only on the page and only reports the image; the pixels themselves
        /// travel in ImagePng.
        /// </summary>
        [Category(ImageCat), DisplayName("Image"), ReadOnly(true), Description("The image in use; it is stored with the feature.")]
        public string ImageName { get; set; } = "";

        /// <summary>
        /// ImagePath is hidden but saved, so the feature keeps the path the image was loaded from
        /// as well as its bytes.
        /// </summary>
        [Browsable(false)] public string ImagePath { get; set; } = "";

        /// <summary>The image as PNG bytes, kept in the feature so it does not need the file again.</summary>
        [Browsable(false)] public byte[] ImagePng { get; set; }

        /// <summary>The generated texture's settings when ImagePng was rendered (TextureGen.Key).</summary>
        [Browsable(false)] public string TextureKey { get; set; }

        /// <summary>
        /// RefreshProperties.All rebuilds the rows when the kind changes, because the Formula row's
        /// ShowWhen depends on Texture.
        /// </summary>
        [Category(ImageCat), DisplayName("Texture"), ShowWhen("Source", ImageSource.Generated), RefreshProperties(RefreshProperties.All),
         Description("The generated texture: noise, ridged, cells, leather, wood, knurl, a formula …")]
        public TextureKind Texture { get; set; }

        [Category(ImageCat), DisplayName("Feature size (mm)"), ShowWhen("Source", ImageSource.Generated),
         Description("The size of the texture's features.")]
        public double FeatureSize { get; set; } = 2.0;

        /// <summary>
        /// The range 1 – 8 is only the one shown to the user; the setter stores any int.
        /// </summary>
        [Category(ImageCat), DisplayName("Octaves"), ShowWhen("Source", ImageSource.Generated),
         Description("Layers of finer detail (1 – 8).")]
        public int Octaves { get; set; } = 4;

        [Category(ImageCat), DisplayName("Roughness"), ShowWhen("Source", ImageSource.Generated),
         Description("How strong each finer layer is (0 – 1).")]
        public double Roughness { get; set; } = 0.5;

        [Category(ImageCat), DisplayName("Stretch"), ShowWhen("Source", ImageSource.Generated),
         Description("Stretches the features along the image's X: 1 = round, 4 = grain.")]
        public double Stretch { get; set; } = 1.0;

        [Category(ImageCat), DisplayName("Seed"), ShowWhen("Source", ImageSource.Generated),
         Description("Another number gives another texture of the same kind.")]
        public int TextureSeed { get; set; } = 1;

        /// <summary>
        /// Both conditions name this row: it belongs to a generated image and to the Formula kind.
        /// </summary>
        [Category(ImageCat), DisplayName("Formula"), ShowWhen("Source", ImageSource.Generated), ShowWhen("Texture", TextureKind.Formula),
         Description("Height 0 – 1 from x, y (mm in the tile) and W (the tile width).")]
        public string TextureFormula { get; set; } = "";

        /// <summary>
        /// As with Octaves, the stated range is descriptive; the property keeps whatever value it
        /// is given.
        /// </summary>
        [Category(ImageCat), DisplayName("Texture pixels"), ShowWhen("Source", ImageSource.Generated),
         Description("The generated image's size in pixels (64 – 2048).")]
        public int TexturePixels { get; set; } = 512;

        [Category(ImageCat), DisplayName("Invert"), Description("White = 0, black = full amplitude.")]
        public bool Invert { get; set; }

        /// <summary>
        /// Zero is not "no blur": the description maps it to one sample spacing, which follows
        /// Resolution.
        /// </summary>
        [Category(ImageCat), DisplayName("Blur (mm)"), Description("Smooths the image over this distance; 0 = one sample spacing.")]
        public double Blur { get; set; }

        // ---- Height ----

        [Category(HeightCat), DisplayName("Amplitude (mm)"), Description("The height of white over black; negative goes into the faces.")]
        public double Amplitude { get; set; } = 0.5;

        /// <summary>
        /// The default 0 leaves black on the surface and raises everything brighter; at 50, mid
        /// grey stays and darker greys go in.
        /// </summary>
        [Category(HeightCat), DisplayName("Zero level (%)"), Description("The grey that stays on the surface: 0 = black, 50 = mid grey (darker goes in).")]
        public double ZeroLevel { get; set; }

        /// <summary>
        /// The modifier list is hidden from the page but serialized with the rest. The empty
        /// default means a new object never holds null here.
        /// </summary>
        [Browsable(false)] public List<Modifier> Modifiers { get; set; } = new List<Modifier>();

        // ---- Placement of the image on the faces ----

        [Category(PlacementCat), DisplayName("Image width (mm)"), Description("The image's (or one tile's) width on the faces (Shift + wheel in the canvas).")]
        public double ImageWidth { get; set; } = 50.0;

        /// <summary>
        /// Offsets are in millimetres on the laid-flat faces and move the image's centre, not its
        /// corner.
        /// </summary>
        [Category(PlacementCat), DisplayName("Offset X (mm)"), Description("Where the image's centre lies (drag in the canvas).")]
        public double OffsetX { get; set; }

        [Category(PlacementCat), DisplayName("Offset Y (mm)"), Description("Where the image's centre lies (drag in the canvas).")]
        public double OffsetY { get; set; }

        /// <summary>
        /// Rotation is in degrees, matching the label.
        /// </summary>
        [Category(PlacementCat), DisplayName("Rotation (°)"), PictureLabel(PagePicture.Angle), Description("Turns the image (Ctrl + wheel in the canvas).")]
        public double Rotation { get; set; }

        [Category(PlacementCat), DisplayName("Tile"), Description("Repeat the image over the faces.")]
        public bool Tile { get; set; }

        // ---- Edges ----

        [Category(EdgesCat), DisplayName("Edge fade (mm)"), Description("Over this distance the displacement grows from zero at the edges; 0 = full height up to the edge.")]
        public double EdgeFade { get; set; } = 2.0;

        /// <summary>
        /// HideValues("Area") keeps the enum's Area value out of the choices on this page; the
        /// other curves stay selectable.
        /// </summary>
        [Category(EdgesCat), DisplayName("Fade curve"), HideValues("Area"),
         Description("How the displacement grows from the edge: Linear; Smooth (keeps the faces tangent to their neighbours); Ease in; Ease out.")]
        public FalloffCurve FadeCurve { get; set; } = FalloffCurve.Smooth;

        /// <summary>
        /// The one-argument ShowWhen names the computed AcrossFaces flag, so this row disappears
        /// when Output is ReplaceFaces. AcrossFaces itself is XmlIgnore and is never saved; it is
        /// always derived from Output.
        /// </summary>
        [Category(EdgesCat), DisplayName("Sharp edge angle (°)"), ShowWhen(nameof(AcrossFaces)),
         Description("Surface body / Solid: edges between selected faces that bend more than this fade to zero.")]
        public double SharpAngle { get; set; } = 30.0;

        /// <summary>
        /// The default is true, so a new surface body or solid fades to zero at its outer boundary.
        /// </summary>
        [Category(EdgesCat), DisplayName("Fade at the outer boundary"), ShowWhen(nameof(AcrossFaces)),
         Description("Surface body / Solid: fade to zero at the outer boundary, so the surface meets the solid's edges again.")]
        public bool FadeOuter { get; set; } = true;

        /// <summary>The selected faces are displaced as one surface (every output but Replace faces, which keeps each face's edges).</summary>
        [Browsable(false), XmlIgnore]
        public bool AcrossFaces => Output != DisplaceOutput.ReplaceFaces;

        // ---- Output and quality ----

        [Category(OutputCat), DisplayName("Output"), RefreshProperties(RefreshProperties.All),
         Description("Replace faces: each face is displaced in place, its edges stay. Surface body: a displaced surface body beside the part. Solid: the displaced faces sewn into the solid.")]
        public DisplaceOutput Output { get; set; }

        /// <summary>
        /// Resolution also sets the blur used when Blur is 0.
        /// </summary>
        [Category(QualityCat), DisplayName("Resolution (mm)"), Description("The spacing of the samples on the faces.")]
        public double Resolution { get; set; } = 0.5;

        /// <summary>
        /// The range 4 – 350 is the one stated to the user; the property keeps whatever value it is
        /// given.
        /// </summary>
        [Category(QualityCat), DisplayName("Samples per direction"), Description("At most this many samples per direction per face (4 – 350); on large faces fine textures are smoothed.")]
        public int MaxSamples { get; set; } = 200;

        // ---- Paint map ----

        [Category(PaintCat), DisplayName("Pixel (mm)"), Description("The paint map's pixel size on the faces.")]
        public double UvPixel { get; set; } = 0.1;

        /// <summary>
        /// The border is a margin in millimetres around the faces in the exported map, separate
        /// from the edge fade.
        /// </summary>
        [Category(PaintCat), DisplayName("Border (mm)"), Description("The margin around the faces in the paint map.")]
        public double UvBorder { get; set; } = 2.0;

        /// <summary>The last exported paint map's frame: an image of its size is placed as exported.</summary>
        [Browsable(false)] public UvFrame LastFrame { get; set; }

        // ---- Pull direction ----

        [Category(PullCat), DisplayName("Along a pull direction"), RefreshProperties(RefreshProperties.All),
         Description("The relief is kept demouldable along the normal of the planes picked below; the result is checked and short places are marked.")]
        public bool UsePull { get; set; }

        /// <summary>
        /// This row and the next two are listed only while UsePull is true, through the
        /// two-argument ShowWhen with the value true.
        /// </summary>
        [Category(PullCat), DisplayName("Raise along"), ShowWhen(nameof(UsePull), true),
         Description("Surface normal: lowered where the draft needs it. Pull direction: raised along the pull (never undercuts).")]
        public ReliefRaise Raise { get; set; }

        /// <summary>
        /// The default of 1° asks for a small draft; 0 only rules out undercuts.
        /// </summary>
        [Category(PullCat), DisplayName("Draft angle (°)"), ShowWhen(nameof(UsePull), true),
         Description("The least angle the surface keeps against the pull direction. 0 = no undercut.")]
        public double DraftAngle { get; set; } = 1.0;

        [Category(PullCat), DisplayName("Not demouldable"), ShowWhen(nameof(UsePull), true),
         Description("Lower to fit: lowered just as far as the draft needs. Fade out: faded out there. Build anyway: built as set; the check marks what is short.")]
        public UnfitRelief Unfit { get; set; }

        /// <summary>
        /// The picked planes are hidden but saved; the empty default keeps the list non-null.
        /// </summary>
        [Browsable(false)] public List<PullDirection> Pulls { get; set; } = new List<PullDirection>();

        // ---- Not shown on the page ----

        [Browsable(false)] public string FaceSignature { get; set; } = "";

        /// <summary>
        /// Stored as a "version" attribute on the root element. ToXml sets it before writing, and
        /// after FromXml it holds the number read from the text.
        /// </summary>
        [XmlAttribute("version"), Browsable(false)] public int Version { get; set; }

        /// <summary>Set only while the feature's XML is written; raises the version to 2.</summary>
        [XmlIgnore, Browsable(false)] public bool NamesInFeature { get; set; }

        /// <summary>
        /// One serializer is built per type and reused. Constructing an XmlSerializer generates
        /// code, which is costly to repeat on every save.
        /// </summary>
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(DisplaceSettings));

        /// <summary>
        /// ToXml changes Version on this object as a side effect of writing.
        /// </summary>
        public string ToXml()
        {
            // Version becomes 2 only while NamesInFeature is set; every other write stamps 1.
            Version = NamesInFeature ? 2 : 1;
            // A StringWriter reports UTF-16, so the XML declaration in the returned text names
            // utf-16.
            using (var w = new StringWriter())
            {
                Serializer.Serialize(w, this);
                return w.ToString();
            }
        }

        /// <summary>
        /// The text is checked against CurrentVersion before anything is deserialized, so the
        /// version is judged on the raw XML.
        /// </summary>
        public static DisplaceSettings FromXml(string xml)
        {
            // The feature name "Surface Displace" is passed to the check alongside the version,
            // together with the raw text.
            SettingsVersion.Check(xml, CurrentVersion, "Surface Displace");
            using (var r = new StringReader(xml))
                return (DisplaceSettings)Serializer.Deserialize(r);
        }

        /// <summary>
        /// Clone makes a deep copy by round-tripping through XML. Anything marked XmlIgnore does
        /// not survive: NamesInFeature comes back false, and inside Modifiers an EdgeDistance's
        /// Border returns as 0 and a CurveDistance's Curves as null. Cloning also stamps this
        /// object's Version.
        /// </summary>
        public DisplaceSettings Clone() { return FromXml(ToXml()); }

        /// <summary>Takes the image and its height from a preset; the faces, mapping, placement and output stay.</summary>
        public void ApplyLook(DisplaceSettings p)
        {
            // ImagePng is an array, so after this the preset and this object share the same byte
            // array rather than separate copies.
            Source = p.Source; ImagePng = p.ImagePng; ImageName = p.ImageName; ImagePath = p.ImagePath; TextureKey = p.TextureKey;
            Texture = p.Texture; FeatureSize = p.FeatureSize; Octaves = p.Octaves; Roughness = p.Roughness; Stretch = p.Stretch;
            TextureSeed = p.TextureSeed; TextureFormula = p.TextureFormula; TexturePixels = p.TexturePixels;
            Invert = p.Invert; Blur = p.Blur; Amplitude = p.Amplitude; ZeroLevel = p.ZeroLevel;
            // Image width, Tile and Resolution come from the preset too. Offsets, rotation, edges,
            // output, paint map, pull, modifiers and the mapping stay as they were.
            ImageWidth = p.ImageWidth; Tile = p.Tile; Resolution = p.Resolution;
        }
    }
}
