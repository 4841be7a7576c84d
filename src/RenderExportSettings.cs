/*
 * Holds the render export's options as public read-write properties with defaults, which
 * XmlSerializer writes to and reads from one XML file in the per-user roaming folder. Load returns
 * the stored settings or a fresh default instance, and Save writes the whole object back. Get-only
 * properties are not serialized, so the derived values below are always recomputed from the stored
 * ones. CurveStep, CurveTolerance and TessellationQuality turn the chosen Quality into the numbers
 * the mesher uses, MmPerUnit does the same for Unit, and MeshKey folds every mesh-affecting value
 * into one string for comparing a cached preview with the current settings.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>The last-used settings of the render export, shown in its dialog's property grid and saved centrally
    /// (AppPaths). Quality: Coarse delegates to SOLIDWORKS' own mesher; Medium/Fine set a curve step,
    /// Custom takes these values.</summary>
    public class RenderExportSettings
    {
        /// <summary>
        /// The default Medium gives, through CurveStep and TessellationQuality below, a curve step
        /// of 8° and a mesh quality level of 50.
        /// </summary>
        [DisplayName("Quality"), Category("1 Mesh"),
         Description("How closely the triangles follow curved faces. Coarse: SOLIDWORKS' mesh at a low image quality, as it is. Medium / Fine: a finer mesh, and round shapes (round edges, fillets, cylinders) get more triangles until their outline looks round (a turn of 8° / 4° between neighbours). Custom: the two values below.")]
        public RenderQuality Quality { get; set; } = RenderQuality.Medium;
        /// <summary>CUSTOM quality: SOLIDWORKS' image quality for the export (0 = coarsest, 106 = finest).
        /// 0 also disables the curve smoothing - SOLIDWORKS' raw (low-polygon) export.</summary>
        [DisplayName("Image quality (0…106)"), Category("1 Mesh"),
         ShowWhen(nameof(Quality), RenderQuality.Custom),
         Description("SOLIDWORKS' image quality slider for the export (0 = coarsest, 106 = finest; about 1 % … 0.03 % of the part's size as deviation). 0 also leaves round shapes as SOLIDWORKS meshes them (no smoothing, whatever the curve step says): the lowest polygon count. The part's own setting is put back after the export.")]
        public int QualityValue { get; set; } = 70;
        /// <summary>CUSTOM quality: the angle between neighbouring triangles' normals on a round surface (smaller = more
        /// triangles on curves and round edges). 0 = off: SOLIDWORKS' mesh, not smoothed (a low-polygon export).</summary>
        [DisplayName("Curve step (°)"), Category("1 Mesh"),
         ShowWhen(nameof(Quality), RenderQuality.Custom),
         Description("Round shapes get more triangles until neighbouring ones turn by no more than this, so an outline looks round. 0 = off: the mesh as SOLIDWORKS gives it (for a low-polygon export).")]
        public double CurveAngle { get; set; } = 6;

        [DisplayName("Unwrap UVs"), Category("2 UVs"),
         Description("Unfold every appearance area into packed 0…1 UVs (for textures). Off: no UV layer is written (faster; use the renderer's own projections, e.g. cubic or tri-planar)."), GroupToggle]
        public bool UnwrapUvs { get; set; } = true;
        /// <summary>
        /// SplitAngle is used only when UnwrapUvs is on, but MeshKey includes it either way, so
        /// editing it while unwrapping is off still makes a cached preview stale.
        /// </summary>
        [DisplayName("Split at edges sharper than (°)"), Category("2 UVs"), ShowWhen(nameof(UnwrapUvs)),
         Description("Faces with the same appearance stay in one UV island across their shared edges unless the edge is sharper than this. Higher = fewer seams (more stretch); 90 keeps boxes in one piece where possible.")]
        public double SplitAngle { get; set; } = 60;
        [DisplayName("Island gap (%)"), Category("2 UVs"), ShowWhen(nameof(UnwrapUvs)),
         Description("Gap around each UV island, in % of the UV square (texture bleed).")]
        public double Padding { get; set; } = 0.4;
        /// <summary>A second UV set (true size): the islands keep their real size and orientation (not packed), the
        /// part's grain along one direction over the whole part - for tiling textures (leather, brushed metal, wood).
        /// The packed set stays first.</summary>
        [DisplayName("True-size UVs too"), Category("2 UVs"), ShowWhen(nameof(UnwrapUvs)),
         Description("A second UV set (\"UVTrueSize\") beside the packed one: every island at its real size, one grain direction over the whole part, not packed. For tiling materials (leather, brushed metal, wood): the same scale everywhere, seams where they show least. The packed set stays first (painting, baking).")]
        public bool TrueSizeUvs { get; set; } = true;
        /// <summary>
        /// Grain carries one ShowWhen attribute for each property it depends on: UnwrapUvs and
        /// TrueSizeUvs.
        /// </summary>
        [DisplayName("Grain runs along"), Category("2 UVs"), ShowWhen(nameof(UnwrapUvs)), ShowWhen(nameof(TrueSizeUvs)),
         Description("True-size UVs: the part's axis that runs up the texture - the way a wood's grain or a brushed metal's lines run on the part (most such images have them running up). Y is the part's up.")]
        public RenderAxis Grain { get; set; } = RenderAxis.Y;
        /// <summary>
        /// TileSize is the length of one UV unit, so with the default 100 a 250 mm long island
        /// spans 2.5 UV units on the true-size set.
        /// </summary>
        [DisplayName("Tile size (mm)"), Category("2 UVs"), ShowWhen(nameof(UnwrapUvs)), ShowWhen(nameof(TrueSizeUvs)),
         Description("True-size UVs: how many millimetres one repeat of a texture covers (1 UV unit).")]
        public double TileSize { get; set; } = 100;

        [DisplayName("Hidden bodies too"), Category("3 Bodies"),
         Description("Nothing picked: also export bodies that are hidden in SOLIDWORKS.")]
        public bool IncludeHidden { get; set; }
        /// <summary>One mesh (and one material) for all bodies instead of one mesh per body.</summary>
        [DisplayName("Merge bodies"), Category("3 Bodies"),
         Description("All bodies as one object (else one object per body, named as in SOLIDWORKS).")]
        public bool MergeBodies { get; set; }

        [DisplayName("Copy textures"), Category("4 Materials"),
         Description("FBX: appearance images are copied into a folder \"textures\" beside the file and referenced from there, so the file can be moved or sent with its folder (glTF holds its images inside).")]
        public bool CopyTextures { get; set; } = true;
        [DisplayName("One material"), Category("4 Materials"),
         Description("Ignore the SOLIDWORKS appearances: everything gets one gray material (assign materials in the renderer).")]
        public bool OneMaterial { get; set; }

        /// <summary>
        /// Unit has no initializer, so a new instance starts at the RenderUnit member whose value
        /// is 0.
        /// </summary>
        [DisplayName("Units"), Category("5 Output"),
         Description(
             "The FBX file's length unit: coordinates are written in it (Cinema 4D, Blender and others " +
             "read the unit from the file). glTF is always in metres (the format's unit).")]
        public RenderUnit Unit { get; set; }
        /// <summary>The chosen file format: remembered with the other settings.</summary>
        [Browsable(false)]
        public int FileType { get; set; } = 1;
        [DisplayName("Show the file"), Category("5 Output"),
         Description("Open the folder with the file selected when the export is done.")]
        public bool ShowFile { get; set; } = true;

        [DisplayName("Show seams on the part"), Category("5 Output"),
         Description("After Check and preview: where the UV map is cut, as yellow lines on the part.")]
        public bool ShowSeams { get; set; } = true;

        // ----- our own values -----
        /// <summary>The file's length unit for coordinates, in millimetres per file unit.</summary>
        public double MmPerUnit
        {
            // Unit is converted to millimetres per file unit, e.g. Inch gives 25.4, so 1 inch in
            // the file stands for 25.4 mm on the part.
            get
            {
                switch (Unit)
                {
                    case RenderUnit.Centimetre: return 10.0;
                    case RenderUnit.Metre: return 1000.0;
                    case RenderUnit.Inch: return 25.4;
                    // Any unit not listed, millimetres included, falls back to 1, so coordinates
                    // stay in millimetres.
                    default: return 1.0;
                }
            }
        }
        /// <summary>
        /// Load and Save both read this path, so they always work on the same file; the folder
        /// comes from AppPaths.Roaming.
        /// </summary>
        private static string FilePath
        {
            get { return System.IO.Path.Combine(AppPaths.Roaming(""), "render-export.xml"); }
        }
        /// <summary>The curve step in degrees taken from the quality (0 = flat triangles).</summary>
        public double CurveStep
        {
            get
            {
                // Coarse returns 0 because SOLIDWORKS' own mesher is used for it and no curve step
                // applies.
                switch (Quality)
                {
                    case RenderQuality.Medium: return 8;
                    case RenderQuality.Fine: return 4;
                    // Coarse is SOLIDWORKS' own mesher (not ours): the step is not used.
                    case RenderQuality.Coarse: return 0;
                    // Custom lands here. A QualityValue of 0 or below forces 0 whatever CurveAngle
                    // says; otherwise CurveAngle is clamped to 0…45, so 6 stays 6, 60 becomes 45
                    // and -3 becomes 0.
                    default: return QualityValue <= 0 ? 0 : Math.Max(0, Math.Min(45, CurveAngle));
                }
            }
        }
        /// <summary>The arc-fit tolerance in meters, derived from the quality.</summary>
        public double CurveTolerance
		{
            get
			{
                // Fine is tighter than Medium (5 versus 20 micrometres). Coarse and Custom both
                // take the 10 micrometre default, so Custom's two values do not change this
                // tolerance.
                switch (Quality)
				{
                    case RenderQuality.Fine: return 0.000005;   // 5 micrometers
                    case RenderQuality.Medium: return 0.00002;  // 20 micrometers
                    default: return 0.00001;                    // 10 micrometers
                }
            }
        }
        /// <summary>The mesh quality level for the displayed-mesh path, derived from the chosen quality.</summary>
        public int TessellationQuality
		{
            get
			{
                switch (Quality)
				{
                    // Coarse is SOLIDWORKS' own mesher: a low import quality, no
                    // curve smoothing - SOLIDWORKS' raw mesh, for a low-polygon export.
                    case RenderQuality.Coarse: return 15;
                    case RenderQuality.Medium: return 50;
                    case RenderQuality.Fine: return 200;
                    // Custom clamps QualityValue into 0…200, so the default 70 passes unchanged,
                    // 300 becomes 200 and -5 becomes 0. The fixed levels put Fine at 200, the top
                    // of that range.
                    default: return Math.Max(0, Math.Min(200, QualityValue));
                }
            }
        }
        /// <summary>Everything that changes the exported triangles besides the part itself - the mesh quality
        /// settings - so a cached preview is reused only while the current export would reproduce exactly it.</summary>
        public string MeshKey
        {
            get
            {
                // Doubles use the round-trip "R" format, so values that differ in any bit give
                // different keys; enums and bools go in by their names. With the defaults the key
                // reads Medium|50|8|True|60|0.4|True|100|Y|False|False|False, with the decimal
                // separator following the current culture. Unit, CopyTextures, FileType, ShowFile
                // and ShowSeams are left out, so changing only those keeps a cached preview valid.
                return string.Join("|", new object[]
                {
                    Quality, TessellationQuality, CurveStep.ToString("R"), UnwrapUvs, SplitAngle.ToString("R"),
                    Padding.ToString("R"), TrueSizeUvs, TileSize.ToString("R"), Grain, IncludeHidden, MergeBodies, OneMaterial,
                });
            }
        }
        public RenderExportSettings Clone()
        {
            // Every property is a value type (int, double, bool or enum), so the shallow copy
            // shares nothing with the original and editing one leaves the other unchanged.
            return (RenderExportSettings)this.MemberwiseClone();
        }
        /// <summary>
        /// A missing file returns the defaults silently. A read or parse failure is logged and also
        /// returns the defaults, so callers always get a usable instance.
        /// </summary>
        public static RenderExportSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // The serializer builds a new object before filling it, so elements missing
                    // from an older file keep their property initializer values.
                    using (var stream = new StreamReader(FilePath))
                        return (RenderExportSettings)new XmlSerializer(typeof(RenderExportSettings)).Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Render Export", "the last settings could not be read", ex);
            }
            return new RenderExportSettings();
        }
        public void Save()
        {
            try
            {
                // The folder is created first because StreamWriter does not create missing
                // directories. CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // StreamWriter replaces an existing file. Any failure here or in the serializer is
                // logged and swallowed, so Save never throws to its caller.
                using (var stream = new StreamWriter(FilePath))
                    new XmlSerializer(typeof(RenderExportSettings)).Serialize(stream, this);
            }
            catch (Exception ex)
            {
                Log.Warn("Render Export", "the settings could not be saved", ex);
            }
        }
    }
}
