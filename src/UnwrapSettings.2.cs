using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>Settings of the Unwrap feature: how one or several faces are mapped onto a flat,
    /// and where that flat is placed.</summary>
    public class UnwrapSettings : IProjectionSettings
    {
        public const string MappingCat = "1 Mapping";
        public const string PlacementCat = "2 Placement";

        /// <summary>Version in the stored xml: 2 marks a cut turned away from the default
        /// <see cref="CutAtDeg"/>.</summary>
        public const int CurrentVersion = 2;

        /// <summary>
        /// Category names start with a digit so the property grid sorts Mapping above Placement.
        /// </summary>
        [Category(MappingCat)]
        [DisplayName("Even spacing around")]
        [Description("Cylindrical only: spaced evenly along the section at every height — for oval or flattened bottles. Off: by the angle around the axis, so shapes come out squeezed where the wall is near the axis and stretched where it is far. The count around stays the same at every height either way.")]
        [ShowWhen("Mode", MappingMode.Cylindrical)]
        public bool EvenAround { get; set; } = false;

        [Category(MappingCat)]
        [DisplayName("Keep shapes")]
        [Description("Cylindrical only: the flat keeps angles: a narrower part (a vase's neck) is drawn smaller in both directions instead of stretched sideways, and a sloping wall at its length along the wall. True size at mid height.")]
        [ShowWhen("Mode", MappingMode.Cylindrical)]
        public bool KeepShapes { get; set; } = false;

        /// <summary>The direction of a Projection flat: a model axis
        /// (<see cref="ProjectionDirection.ModelX"/>, ModelY, ModelZ, turned round by
        /// <see cref="ReverseDirection"/>), a custom plane (<see cref="ProjectionDirection.CustomPlane"/>
        /// — the normal of the plane picked in <see cref="PlaneName"/>), or the faces' normal
        /// (<see cref="ProjectionDirection.FaceNormal"/>).</summary>
        [Category(MappingCat)]
        [DisplayName("Projection direction")]
        [Description("Projection only: the direction the faces are seen from (the flat lies on a plane across it). FaceNormal = the faces' normal at their centre; ModelX / Y / Z = along that axis, seen from its + side; Custom plane = along the normal of a reference plane or planar face picked in the box below.")]
        [ShowWhen("Mode", MappingMode.Projection)]
        public ProjectionDirection Direction { get; set; }

        /// <summary>Projection flats only: along the chosen axis the other way (the faces on the far
        /// side are hit first).</summary>
        [Category(MappingCat)][AsReverseButton]
        [DisplayName("Reverse direction")]
        [Description("Projection: seen from the other side (the faces on the far side are hit first).")]
        [ShowWhen("Mode", MappingMode.Projection)]
        [ShowWhen("Direction", ProjectionDirection.ModelX, ProjectionDirection.ModelY,
                               ProjectionDirection.ModelZ, ProjectionDirection.CustomPlane)]
        public bool ReverseDirection { get; set; } = false;

        /// <summary>Normal of the picked custom plane.</summary>
        [Browsable(false)]
        public double PlaneNormalX { get; set; }

        [Browsable(false)]
        public double PlaneNormalY { get; set; }

        [Browsable(false)]
        public double PlaneNormalZ { get; set; }

        /// <summary>True when all three origin fields hold a position.</summary>
        [Browsable(false)]
        public bool HasOrigin => !double.IsNaN(OriginX) && !double.IsNaN(OriginY)
                                                        && !double.IsNaN(OriginZ);

        /// <summary>These settings as the shared mapping settings: mode, orientation, spacing and
        /// cut are copied, and the projection plane with them.</summary>
        public PatternSettings MapperSettings()
        {
            var s = new PatternSettings
            {
                Mode = this.Mode, Orientation = this.Orientation,
                EvenAround = this.EvenAround, KeepShapes = this.KeepShapes,
                CutTurnDeg = this.CutTurnDeg,
            };
            // The plane fields are copied through ProjectionPlane rather than listed here, so the
            // copy stays in step with the other projection settings.
            ProjectionPlane.CopyTo(this, s);
            return s;
        }

        /// <summary>Version of the stored settings (see <see cref="CurrentVersion"/>).</summary>
        [XmlAttribute("version"), Browsable(false)]
        public int Version { get; set; } = 0;

        /// <summary>How far the cut is turned from the default 180°, in degrees (-180, 180];
        /// 0 for any mode but Cylindrical.</summary>
        [Browsable(false), XmlIgnore]
        public double CutTurnDeg => Mode == MappingMode.Cylindrical
            ? Math.IEEERemainder(CutAtDeg - 180.0, 360.0) : 0.0;

        /// <summary>Serialises. A turned cut stores version 2, any other settings version 1.</summary>
        public string ToXml()
        {
            // A turned cut is written as version 2 so that readers checking against an older
            // CurrentVersion refuse it instead of silently dropping the cut; an unturned cut,
            // including every non-Cylindrical mode, stays at version 1. The 1e-9 tolerance keeps a
            // cut of 180 that round-trips through text from counting as turned.
            Version = Math.Abs(CutTurnDeg) > 1e-9 ? 2 : 1;
            using (var sw = new StringWriter()) { Serializer.Serialize(sw, this); return sw.ToString(); }
        }

        /// <summary>The shared preview mode choice.</summary>
        [DisplayName("Preview")]
        [Description("Fast: a light mesh on the model right after each change (the feature's own points, without its surfaces). Full: the real result after each change (waits until you stop; Esc cancels). None: nothing until OK. 'Full preview now' builds the real result once — it shows what the mesh cannot (gaps, a solid that does not close), and OK then takes that build.")]
        [XmlIgnore]
        public PreviewMode Preview
        {
            // Preview is shared through PreviewChoice and marked XmlIgnore, so it is never stored
            // with the feature and changing it on one instance changes it for all.
            get { return PreviewChoice.Mode; }
            set { PreviewChoice.Mode = value; }
        }

        /// <summary>Deserialises after checking the stored version against
        /// <see cref="CurrentVersion"/>.</summary>
        public static UnwrapSettings FromXml(string xml)
        {
            // The version check runs on the raw xml before deserialising, so a newer file is
            // caught before its fields are read.
            SettingsVersion.Check(xml, CurrentVersion, "Unwrap");
            using (var sr = new StringReader(xml))
                return (UnwrapSettings)Serializer.Deserialize(sr);
        }

        /// <summary>
        /// Cloning goes through the xml, so it also sets Version on this instance as a side effect
        /// of ToXml.
        /// </summary>
        public UnwrapSettings Clone() => FromXml(ToXml());

        [Category(MappingCat)]
        [DisplayName("Mapping")]
        [Description("UV: the face's own parameters (one face). Flatten: unfolded with minimal stretch (several connected faces). Projection: laid on a plane. Cylindrical: unrolled around the faces' axis (vases, bottles, tubes; a closed surface becomes a band, its seam at the back).")]
        public MappingMode Mode { get; set; } = MappingMode.Flatten;

        [Category(MappingCat)]
        [DisplayName("Orientation")]
        [Description("How the flat is turned: UpY / UpZ / UpX = that model axis points up (the faces seen from outside), LongestHorizontal = the longest extent runs left–right, FaceU = as the face's U direction runs.")]
        public MappingOrientation Orientation { get; set; } = MappingOrientation.UpY;

        /// <summary>Cylindrical only: where faces that go all the way around are cut open, as an
        /// angle around the axis from the front (+Z); 180 is the back.</summary>
        [Category(MappingCat)]
        [DisplayName("Cut at (°)")]
        [Description("Cylindrical only, faces that go all the way around: where they are cut open, as an angle around the axis from the front (+Z) — 180 = the back. The yellow line on the part shows it. x = 0 lies opposite the cut.")]
        [ShowWhen("Mode", MappingMode.Cylindrical)]
        public double CutAtDeg { get; set; } = 180.0;

        /// <summary>Name of the plane of a <see cref="ProjectionDirection.CustomPlane"/>
        /// direction.</summary>
        [Category(MappingCat)][ReadOnly(true)]
        [DisplayName("Plane")]
        [Description("The plane whose normal is the projection direction (pick it in the box below). A reference plane is read again at every rebuild; a planar face's direction is stored as it was when picked.")]
        [ShowWhen("Mode", MappingMode.Projection)]
        [ShowWhen("Direction", ProjectionDirection.CustomPlane)]
        public string PlaneName { get; set; } = "";

        /// <summary>
        /// The origin starts as NaN so HasOrigin reports false until a placement is set; a zero
        /// origin would be a real position.
        /// </summary>
        [Category(PlacementCat)]
        [DisplayName("Origin X (mm)")]
        [Description("Where the flat's mapping origin lies (model coordinates). Set beside the part when the feature is made; it stays there when the part changes, so features modelled on the flat keep their place.")]
        public double OriginX { get; set; } = double.NaN;

        [Category(PlacementCat)]
        [DisplayName("Origin Y (mm)")]
        [Description("See Origin X.")]
        public double OriginY { get; set; } = double.NaN;

        [Category(PlacementCat)]
        [DisplayName("Origin Z (mm)")]
        [Description("See Origin X. The flat lies in the plane Z = this value.")]
        public double OriginZ { get; set; } = double.NaN;

        /// <summary>
        /// One serializer is built once per type, since constructing an XmlSerializer generates
        /// code and is slow.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(UnwrapSettings));
    }
}
