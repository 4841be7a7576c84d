/*
 * Keeps one unwrap feature's options as properties that a property grid shows by category, with
 * ShowWhen marking which apply to the chosen Mode or plane, and that XmlSerializer stores. The
 * flat's placement is derived in steps: PlaneFrame picks the plane (a standard one through the
 * model origin, or the custom record), FlatAxes turns its axes by RotateDeg, and Frame sets them
 * at Origin. Turned applies the same turn to 2D mapping points. SetPlane and PlaneMoved write the
 * custom plane record, MapperSettings passes the mapping options on, and ToXml, FromXml and Clone
 * carry the whole set through versioned XML.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Unwrap: face boundaries laid out as one real pattern — the faces' loops (edges the
    /// mapping cuts along included), parameter space mapped straight onto the sheet.
    /// </summary>
    public class UnwrapSettings : IProjectionSettings
    {
        public const string MappingCat = "1 Mapping";

        public const string PlacementCat = "2 Placement";
        /// <summary>
        /// Built once and shared by every instance, since constructing an XmlSerializer for a type
        /// is costly; ToXml and FromXml both use it.
        /// </summary>
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(UnwrapSettings));

        [Category(MappingCat), DisplayName("Mapping"), Description(
            "UV: the face's own parameters (one face). Flatten: unfolded with minimal stretch (several " +
            "connected faces). Projection: laid on a plane. Cylindrical: unrolled around the faces' axis " +
            "(vases, bottles, tubes; a closed surface becomes a band, its seam at the back).")]
        public MappingMode Mode { get; set; } = MappingMode.Flatten;

        [Category(MappingCat), DisplayName("Orientation"), Description(
            "How the flat is turned: UpY / UpZ / UpX = that model axis points up (the faces seen from outside), " +
            "LongestHorizontal = the longest extent runs left–right, FaceU = as the face's U direction runs.")]
        public MappingOrientation Orientation { get; set; } = MappingOrientation.UpY;

        [Category(MappingCat), DisplayName("Even spacing around"), Description(
            "Cylindrical only: spaced evenly along the section at every height — for oval or flattened " +
            "bottles. Off: by the angle around the axis, so shapes come out squeezed where the wall is " +
            "near the axis and stretched where it is far. The count around stays the same at every height " +
            "either way."), ShowWhen("Mode", MappingMode.Cylindrical)]
        public bool EvenAround { get; set; }

        [Category(MappingCat), DisplayName("Keep shapes"), Description(
            "Cylindrical only: the flat keeps angles: a narrower part (a vase's neck) is drawn smaller in " +
            "both directions instead of stretched sideways, and a sloping wall at its length along the wall. " +
            "True size at mid height."), ShowWhen("Mode", MappingMode.Cylindrical)]
        public bool KeepShapes { get; set; }

        [Category(MappingCat), DisplayName("Cut at (°)"), Description(
            "Cylindrical only, faces that go all the way around: where they are cut open, as an angle around " +
            "the axis from the front (+Z) — 180 = the back. The yellow line on the part shows it. x = 0 lies " +
            "opposite the cut."), ShowWhen("Mode", MappingMode.Cylindrical)]
        public double CutAtDeg { get; set; } = 180;

        [Category(MappingCat), DisplayName("Projection direction"), Description(
            "Projection only: the direction the faces are seen from (the flat lies on a plane across it). " +
            "FaceNormal = the faces' normal at their centre; ModelX / Y / Z = along that axis, seen from " +
            "its + side; Custom plane = along the normal of a reference plane or planar face picked in " +
            "the box below."), ShowWhen("Mode", MappingMode.Projection)]
        public ProjectionDirection Direction { get; set; }

        [Category(MappingCat), AsReverseButton, DisplayName("Reverse direction"), Description(
            "Projection: seen from the other side (the faces on the far side are hit first)."),
         ShowWhen("Mode", MappingMode.Projection),
         ShowWhen("Direction", ProjectionDirection.ModelX, ProjectionDirection.ModelY, ProjectionDirection.ModelZ, ProjectionDirection.CustomPlane)]
        public bool ReverseDirection { get; set; }

        [Category(MappingCat), DisplayName("Plane"), ReadOnly(true), Description(
            "The plane whose normal is the projection direction (pick it in the box below). A reference " +
            "plane is read again at every rebuild; a planar face's direction is stored as it was when picked."),
            ShowWhen("Mode", MappingMode.Projection), ShowWhen("Direction", ProjectionDirection.CustomPlane)]
        public string PlaneName { get; set; } = "";

        /// <summary>
        /// Hidden from the grid, but as public read/write properties they are still written to and
        /// read from the XML.
        /// </summary>
        [Browsable(false)]
        public double PlaneNormalX { get; set; }

        [Browsable(false)]
        public double PlaneNormalY { get; set; }

        [Browsable(false)]
        public double PlaneNormalZ { get; set; }
        /// <summary>
        /// A default of 1 here and in FlatPlaneYY, with 0 in the other four axis components, makes
        /// an unset custom record read as the axes (1,0,0) and (0,1,0), so PlaneFrame never builds
        /// a frame from zero axes.
        /// </summary>
        [Browsable(false)]
        public double FlatPlaneXX { get; set; } = 1;

        [Browsable(false)]
        public double FlatPlaneYY { get; set; } = 1;

        [Category(PlacementCat), DisplayName("Flat on"), Description(
            "The plane the flat lies on, seen as SOLIDWORKS' view of it shows it: Front plane (as before), " +
            "Top plane (lying flat, seen from above), Right plane, or Custom plane — a reference plane or " +
            "a planar face picked in the box below. A new choice puts the flat on that plane beside the part; " +
            "sketch on the same plane to model on the flat.")]
        public FlatPlane FlatOn { get; set; }

        [Category(PlacementCat), DisplayName("Plane"), ReadOnly(true), Description(
            "The plane the flat lies on (pick it in the box below). A reference plane is read again at every " +
            "rebuild and the flat moves with it; a planar face's place is stored as it was when picked."),
         ShowWhen("FlatOn", FlatPlane.Custom)]
        public string FlatPlaneName { get; set; } = "";

        /// <summary>
        /// Written only by SetPlane, and read by PlaneFrame only when FlatOn is Custom.
        /// </summary>
        [Browsable(false)]
        public double FlatPlaneOriginX { get; set; }

        [Browsable(false)]
        public double FlatPlaneOriginY { get; set; }

        [Browsable(false)]
        public double FlatPlaneOriginZ { get; set; }

        /// <summary>
        /// NaN means no origin has been placed yet: HasOrigin is false while any of the three is
        /// NaN, and PlaneMoved then leaves them as they are.
        /// </summary>
        [Category(PlacementCat), DisplayName("Origin X (mm)"), Description(
            "Where the flat's mapping origin lies (model coordinates). Set on the plane, beside the part, " +
            "when the feature is made; it stays there when the part changes, so features modelled on the " +
            "flat keep their place.")]
        public double OriginX { get; set; } = double.NaN;

        [Category(PlacementCat), DisplayName("Origin Y (mm)"),
         Description("See Origin X.")]
        public double OriginY { get; set; } = double.NaN;

        [Category(PlacementCat), DisplayName("Origin Z (mm)"),
         Description("See Origin X. The flat lies parallel to its plane through the origin.")]
        public double OriginZ { get; set; } = double.NaN;

        /// <summary>
        /// The remaining components of the custom plane's X and Y axes, which SetPlane fills
        /// together with the ones above.
        /// </summary>
        [Browsable(false)]
        public double FlatPlaneXY { get; set; }

        [Browsable(false)]
        public double FlatPlaneXZ { get; set; }

        [Browsable(false)]
        public double FlatPlaneYX { get; set; }

        [Browsable(false)]
        public double FlatPlaneYZ { get; set; }

        /// <summary>
        /// Any value is kept as typed; Rotated folds it with IEEERemainder into -180…180, so 360 or
        /// -720 give 0 and count as no turn, while 90 counts.
        /// </summary>
        [Category(PlacementCat), DisplayName("Rotate (°)"), SpinStep(90),
         Description("Turns the flat in its plane about its origin, counter-clockwise as the plane's view " +
             "shows it — the arrows a quarter turn a click, any angle typed. A source modelled on the flat " +
             "for Surface Wrap turns with it.")]
        public double RotateDeg { get; set; }

        /// <summary>The plane the settings chose.</summary>
        public FlatFrame PlaneFrame()
        {
            // A standard plane always sits at the model origin with the axis pair FlatFrame.Axes
            // gives; only Custom reads the stored origin and axes.
            if (FlatOn != FlatPlane.Custom)
            {
                var built = FlatFrame.Axes(FlatOn);
                return new FlatFrame(new Vec3(0, 0, 0), built.Item1, built.Item2);
            }
            return new FlatFrame(new Vec3(FlatPlaneOriginX, FlatPlaneOriginY, FlatPlaneOriginZ),
                new Vec3(FlatPlaneXX, FlatPlaneXY, FlatPlaneXZ), new Vec3(FlatPlaneYX, FlatPlaneYY, FlatPlaneYZ));
        }

        /// <summary>Flat → model: the chosen plane's axes, placed at Origin.</summary>
        public FlatFrame Frame()
        {
            // The turn lives in the axes only, so the origin stays at Origin and the flat spins
            // about it.
            var xy = FlatAxes();
            return new FlatFrame(new Vec3(OriginX, OriginY, OriginZ), xy.x, xy.y);
        }

        /// <summary>
        /// The flat's axes as SOLIDWORKS shows them — the plane's own axes turned by Rotate, so
        /// the turn is never tied to where the Origin happens to sit.
        /// </summary>
        public (Vec3 x, Vec3 y) FlatAxes()
        {
            var plane = PlaneFrame();
            if (!Rotated) return (plane.X, plane.Y);
            double ang = RotateDeg * Math.PI / 180;
            double c = Math.Cos(ang), s = Math.Sin(ang);
            // RotateDeg 90 gives c = 0 and s = 1, so x becomes the plane's Y and y becomes minus
            // the plane's X; a point one unit along the flat's x then lands one unit along the
            // plane's Y, a quarter turn counter-clockwise.
            return (plane.X * c + plane.Y * s, plane.Y * c - plane.X * s);
        }

        /// <summary>
        /// Where mapping point <paramref name="p"/> (offset from the flat's origin) lies once the
        /// flat is Rotated: counter-clockwise as the plane's view shows it (the flat's +Y being
        /// that view's up). Mirrors Frame exactly, so the preview and the model agree.
        /// </summary>
        public Vec2 Turned(Vec2 p)
        {
            // At multiples of 360, p comes back exact instead of carrying the round-off that sin
            // and cos add there.
            if (!Rotated) return p;
            double ang = RotateDeg * Math.PI / 180, c = Math.Cos(ang), s = Math.Sin(ang);
            // Same rotation as FlatAxes: p.X·x′ + p.Y·y′ expands to (p.X c − p.Y s)·X + (p.X s +
            // p.Y c)·Y, so (1, 0) at 90° becomes (0, 1) here as in the model.
            return new Vec2(p.X * c - p.Y * s, p.X * s + p.Y * c);
        }

        /// <summary>Whether the flat is turned at all.</summary>
        [Browsable(false), XmlIgnore]
        public bool Rotated => Math.Abs(Math.IEEERemainder(RotateDeg, 360)) > 1e-9;

        /// <summary>
        /// Put the flat on <paramref name="plane"/>: Custom, the plane's name and its place on the flat.
        /// </summary>
        public void SetPlane(string name, FlatFrame plane)
        {
            // Always switches FlatOn to Custom and overwrites all nine numbers; a null name is
            // stored as empty, which PlaneMissing then reports.
            FlatOn = FlatPlane.Custom;
            FlatPlaneName = name ?? "";
            FlatPlaneOriginX = plane.Origin.X; FlatPlaneOriginY = plane.Origin.Y; FlatPlaneOriginZ = plane.Origin.Z;
            FlatPlaneXX = plane.X.X; FlatPlaneXY = plane.X.Y; FlatPlaneXZ = plane.X.Z;
            FlatPlaneYX = plane.Y.X; FlatPlaneYY = plane.Y.Y; FlatPlaneYZ = plane.Y.Z;
        }

        /// <summary>
        /// The flat's plane moved: the Origin, given through the old plane, is carried along onto
        /// the new one; only the plane record changes when no Origin was given.
        /// </summary>
        public void PlaneMoved(FlatFrame now)
        {
            // The old frame has to be read before SetPlane overwrites the record, and Frame() also
            // goes through the current plane. SetPlane switches FlatOn to Custom even when a
            // standard plane was chosen before.
            var old = PlaneFrame();
            if (HasOrigin)
            {
                var moved = Frame().Moved(old, now).Origin;
                // Rounded to nine decimals, so the stored origin carries no digits past the ninth.
                OriginX = Math.Round(moved.X, 9); OriginY = Math.Round(moved.Y, 9); OriginZ = Math.Round(moved.Z, 9);
            }
            // The current name is kept; only the place and the axes change.
            SetPlane(FlatPlaneName, now);
        }

        /// <summary>Flat on: Custom but no plane named.</summary>
        [Browsable(false), XmlIgnore]
        public bool PlaneMissing => FlatOn == FlatPlane.Custom && string.IsNullOrEmpty(FlatPlaneName);
        /// <summary>
        /// Stored but hidden. MapperSettings gets the raw value, while ToXml counts it only through
        /// FlatAtTrueLengths, that is, only in Flatten mode.
        /// </summary>
        [Browsable(false)]
        public bool TrueLengths { get; set; }

        /// <summary>
        /// With TrueLengths set and Mode Cylindrical this is false, so that setting alone does not
        /// raise the saved version to 3.
        /// </summary>
        [Browsable(false), XmlIgnore]
        public bool FlatAtTrueLengths => TrueLengths && Mode == MappingMode.Flatten;

        /// <summary>Level scale; stored, not shown in the grid.</summary>
        [Browsable(false)]
        public bool ExactUp { get; set; }

        /// <summary>
        /// True only in Flatten with one of the three Up orientations; LongestHorizontal or FaceU
        /// leave it false even when ExactUp is set.
        /// </summary>
        [Browsable(false), XmlIgnore]
        public bool FlatExactUp => ExactUp
            && Mode == MappingMode.Flatten
            && (Orientation == MappingOrientation.UpX || Orientation == MappingOrientation.UpY || Orientation == MappingOrientation.UpZ);

        /// <summary>Tight bends; stored, not shown in the grid.</summary>
        [Browsable(false)]
        public bool ExactEdges { get; set; }
        
        /// <summary>
        /// Gates ExactEdges by Flatten for the version choice, so in another mode ExactEdges does
        /// not force version 6.
        /// </summary>
        [Browsable(false), XmlIgnore]
        public bool FlatExactEdges => ExactEdges && Mode == MappingMode.Flatten;

        /// <summary>The CutAtDeg converted to the mapper's zero (0 outside Cylindrical).</summary>
        [Browsable(false), XmlIgnore]
        public double CutTurnDeg => Mode == MappingMode.Cylindrical ? Math.IEEERemainder(CutAtDeg - 180, 360) : 0;

        /// <summary>
        /// Read-only, so XmlSerializer skips it; it is worked out from the three Origin values on
        /// each read.
        /// </summary>
        [Browsable(false)]
        public bool HasOrigin => !double.IsNaN(OriginX) && !double.IsNaN(OriginY) && !double.IsNaN(OriginZ);

        public PatternSettings MapperSettings()
        {
            // Passes the raw TrueLengths, ExactUp and ExactEdges, not the mode-gated values ToXml
            // uses. The cut goes over already folded by CutTurnDeg: CutAtDeg 180 gives 0, 90 gives
            // -90, 0 gives -180, and any value gives 0 outside Cylindrical. ProjectionPlane.CopyTo
            // then adds the projection options.
            var s = new PatternSettings
            {
                Mode = Mode, Orientation = Orientation, EvenAround = EvenAround,
                KeepShapes = KeepShapes, CutTurnDeg = CutTurnDeg, TrueLengths = TrueLengths,
                ExactUp = ExactUp, ExactEdges = ExactEdges
            };
            ProjectionPlane.CopyTo(this, s);
            return s;
        }

        /// <summary>
        /// Written as an attribute on the root element; ToXml overwrites it on every save, so a
        /// value read from XML lasts only until the next save.
        /// </summary>
        [XmlAttribute("version"), Browsable(false)]
        public int Version { get; set; }

        /// <summary>
        /// The first test that holds sets the version. The defaults (Flatten, Front, no turn, cut
        /// at 180) give 1, a 90° turn on the Front plane gives 5, and ExactEdges in Flatten gives 6
        /// whatever else is set. Each call also changes Version on this instance.
        /// </summary>
        public string ToXml()
        {
            // The version written is the lowest that knows every option in use, so older builds still read what they can.
            Version = FlatExactEdges ? 6
                : Rotated || FlatExactUp ? 5
                : FlatOn != FlatPlane.Front ? 4
                : FlatAtTrueLengths ? 3
                : Math.Abs(CutTurnDeg) > 1e-9 ? 2 : 1;
            // The using block disposes the writer once the text has been taken.
            using (var sw = new StringWriter()) { Serializer.Serialize(sw, this); return sw.ToString(); }
        }

        /// <summary>
        /// Not part of the saved XML; the value is read from and written to PreviewChoice.Mode.
        /// </summary>
        [DisplayName("Preview")]
        [XmlIgnore, Description(
            "Fast: a light mesh on the model right after each change (the feature's own points, without its " +
            "surfaces). Full: the real result after each change (waits until you stop; Esc cancels). None: " +
            "nothing until OK. 'Full preview now' builds the real result once — it shows what the mesh cannot " +
            "(gaps, a solid that does not close), and OK then takes that build.")]
        public PreviewMode Preview { get => PreviewChoice.Mode; set => PreviewChoice.Mode = value; }

        /// <summary>
        /// Must equal the highest version ToXml can write (6, for ExactEdges); FromXml hands it to
        /// SettingsVersion.Check.
        /// </summary>
        public const int CurrentVersion = 6;

        public static UnwrapSettings FromXml(string xml)
        {
            // The version check runs on the raw text before any object is built.
            SettingsVersion.Check(xml, CurrentVersion, "Unwrap");
            using (var sr = new StringReader(xml)) { return (UnwrapSettings)Serializer.Deserialize(sr); }
        }

        /// <summary>
        /// Copies through a full XML round trip, so the copy holds exactly what is serialized.
        /// Because ToXml runs first, the original's Version is set as well.
        /// </summary>
        public UnwrapSettings Clone() => FromXml(ToXml());
    }
}
