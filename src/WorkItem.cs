using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    [TypeDescriptionProvider(typeof(ShowWhenProvider))]
    public class WrapSettings : IProjectionSettings
    {
        public const string MappingCat = "1 Mapping";
        public const string SourceCat = "2 Source";
        public const string PlacementCat = "3 Placement";
        public const string RepeatCat = "4 Repeat";
        public const string OutputCat = "5 Output";
        public const string QualityCat = "6 Quality";
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(WrapSettings));

        [Category(MappingCat), DisplayName("Mapping"), Description("How the target faces are laid flat: UV (one face), Flatten (several connected faces), Projection, Cylindrical (vases, tubes).")]
        public MappingMode Mode { get; set; } = MappingMode.Flatten;
        [Category(MappingCat), DisplayName("Orientation"), Description("How the flat faces are turned: UpY / UpZ / UpX = that model axis up, LongestHorizontal, FaceU.")]
        public MappingOrientation Orientation { get; set; } = MappingOrientation.UpY;
        [Category(MappingCat), DisplayName("Cut at (°)"), Description("Cylindrical only, faces that go all the way around: where they are cut open, as an angle around the axis from the front (+Z) — 180 = the back. The yellow line on the part shows it. x = 0 lies opposite the cut."), ShowWhen("Mode", MappingMode.Cylindrical)]
        public double CutAtDeg { get; set; } = 180;
        [Browsable(false), XmlIgnore]
        public double CutTurnDeg => Mode == MappingMode.Cylindrical ? Math.IEEERemainder(CutAtDeg - 180, 360) : 0;
        [Category(MappingCat), DisplayName("Even spacing around"), Description("Cylindrical only: spaced evenly along the section at every height — for oval or flattened bottles. Off: by the angle around the axis, so shapes come out squeezed where the wall is near the axis and stretched where it is far. The count around stays the same at every height either way."), ShowWhen("Mode", MappingMode.Cylindrical)]
        public bool EvenAround { get; set; }
        [Category(MappingCat), DisplayName("Keep shapes"), Description("Cylindrical only: the source keeps its proportions at every height (as Unwrap's Keep shapes: use the same setting as the flat it was modelled on). Off: a narrower part squeezes it sideways and a sloping wall stretches it."), ShowWhen("Mode", MappingMode.Cylindrical)]
        public bool KeepShapes { get; set; }
        [Category(MappingCat), DisplayName("Projection direction"), Description("Projection only: the direction the faces are seen from (the flat lies on a plane across it). FaceNormal = the faces' normal at their centre; ModelX / Y / Z = along that axis, seen from its + side; Custom plane = along the normal of a reference plane or planar face picked in the box below."), ShowWhen("Mode", MappingMode.Projection)]
        public ProjectionDirection Direction { get; set; }
        [Category(MappingCat), DisplayName("Reverse direction"), AsReverseButton, Description("Projection: seen from the other side (the faces on the far side are hit first)."), ShowWhen("Mode", MappingMode.Projection), ShowWhen("Direction", ProjectionDirection.ModelX, ProjectionDirection.ModelY, ProjectionDirection.ModelZ, ProjectionDirection.CustomPlane)]
        public bool ReverseDirection { get; set; }
        [Category(MappingCat), DisplayName("Plane"), ReadOnly(true), Description("The plane whose normal is the projection direction (pick it in the box below). A reference plane is read again at every rebuild; a planar face's direction is stored as it was when picked."), ShowWhen("Mode", MappingMode.Projection), ShowWhen("Direction", ProjectionDirection.CustomPlane)]
        public string PlaneName { get; set; } = "";
        [Browsable(false)] public double PlaneNormalX { get; set; }
        [Browsable(false)] public double PlaneNormalY { get; set; }
        [Browsable(false)] public double PlaneNormalZ { get; set; }

        [Category(PlacementCat), DisplayName("Scale"), Description("Scales the source's size on the faces, its height too (Shift+wheel in the canvas).")]
        public double Scale { get; set; } = 1;
        [Category(PlacementCat), DisplayName("Height scale"), Description("Scales the height (Z) on top of Scale: 0.5 = half as high.")]
        public double HeightScale { get; set; } = 1;
        [Category(PlacementCat), DisplayName("Offset X (mm)"), Description("Moves the source on the faces (drag in the canvas).")]
        public double OffsetX { get; set; }
        [Category(PlacementCat), DisplayName("Offset Y (mm)"), Description("Moves the source on the faces (drag in the canvas).")]
        public double OffsetY { get; set; }
        [Category(PlacementCat), PictureLabel(PagePicture.Angle), DisplayName("Rotation (°)"), Description("Turns the source on the faces (Ctrl+wheel in the canvas).")]
        public double Rotation { get; set; }
        [Category(PlacementCat), DisplayName("Flip height"), AsReverseButton, Description("Height into the faces instead of out of them.")]
        public bool FlipHeight { get; set; }
        [Category(RepeatCat), DisplayName("Repeat along X"), Description("Repeat the source along the mapping's X (on a closed surface: all the way around, fitted so a whole number fits).")]
        [RefreshProperties(RefreshProperties.All)]
        public bool RepeatX { get; set; }
        [Category(RepeatCat), DisplayName("Pitch X (mm)"), Description("Distance between the repeats along X, on the faces; 0 = the source's own width (touching)."), ShowWhen("RepeatX", true)]
        public double PitchX { get; set; }
        [Category(RepeatCat), DisplayName("Repeat along Y"), Description("Repeat the source along the mapping's Y.")]
        [RefreshProperties(RefreshProperties.All)]
        public bool RepeatY { get; set; }
        [Category(RepeatCat), DisplayName("Pitch Y (mm)"), Description("Distance between the repeats along Y, on the faces; 0 = the source's own height (touching)."), ShowWhen("RepeatY", true)]
        public double PitchY { get; set; }
        [XmlIgnore, DisplayName("Preview"), Description("Fast: a light mesh on the model right after each change (the feature's own points, without its surfaces). Full: the real result after each change (waits until you stop; Esc cancels). None: nothing until OK. 'Full preview now' builds the real result once — it shows what the mesh cannot (gaps, a solid that does not close), and OK then takes that build.")]
        public PreviewMode Preview { get => PreviewChoice.Mode; set => PreviewChoice.Mode = value; }
        [Category(SourceCat), DisplayName("Source origin X (mm)"), Description("Where the source's mapping origin lies in the model: 0 / 0 / 0 = the Front plane's origin (the source modelled on the Front plane); an Unwrap flat's origin when it is modelled on that flat (set from it).")]
        public double SourceOriginX { get; set; }
        [Category(SourceCat), DisplayName("Source origin Y (mm)"), Description("See Source origin X.")]
        public double SourceOriginY { get; set; }
        [Category(SourceCat), DisplayName("Source origin Z (mm)"), Description("See Source origin X: the height is measured from Z = this value.")]
        public double SourceOriginZ { get; set; }
        [Category(QualityCat), DisplayName("Surface grid (mm)"), Description("Spacing of the points each source face is sampled with (at most 150 per direction).")]
        public double Resolution { get; set; } = 1;
        [Category(QualityCat), DisplayName("Edge points (mm)"), Description("Largest step along the source's edges (curved target faces need dense points).")]
        public double EdgeSample { get; set; } = 0.5;
        [Category(QualityCat), DisplayName("Frame grid (mm)"), Description("The target faces are evaluated on a grid of this spacing and interpolated in between (fast; 1 mm keeps R 30 mm faces within ~4 µm, 0.5 mm within ~1 µm).")]
        public double FrameGrid { get; set; } = 1;

        [Category(SourceCat), DisplayName("Source body"), ReadOnly(true), Description("The body picked in the page's Source body box.")]
        public string SourceName { get; set; } = "";
        [Browsable(false)]
        public string FaceSignature { get; set; } = "";
        [Category(SourceCat), DisplayName("Unwrap flat"), ReadOnly(true), Description("The Unwrap feature the source is modelled on (found when the body is picked): its origin, mode and orientation are used and read again at every rebuild, so moving or changing the flat keeps the wrap where it was modelled.")]
        public string SourceUnwrap { get; set; } = "";
        [Browsable(false)] public double SourceMinX { get; set; }
        [Browsable(false)] public double SourceMinY { get; set; }
        [Browsable(false)] public double SourceMaxX { get; set; }
        [Browsable(false)] public double SourceMaxY { get; set; }
        [Browsable(false)]
        public List<ShapeCurve> Footprint { get; set; } = new List<ShapeCurve>();

        public PatternSettings MapperSettings()
        {
            var p = new PatternSettings { Mode = Mode, Orientation = Orientation, EvenAround = EvenAround, KeepShapes = KeepShapes, CutTurnDeg = CutTurnDeg };
            ProjectionPlane.CopyTo(this, p);
            return p;
        }

        [XmlAttribute("version"), Browsable(false)] public int Version { get; set; }
        public const int CurrentVersion = 3;

        [Category(OutputCat), DisplayName("Output"), Description("SurfaceBody: the wrapped body beside the part. Solid: into the target's solid — a solid source (a block, a relief) is added (cut out with 'Flip height'); a sheet source that covers the target faces (an Unwrap flat with a split line, e.g. text) is sewn in place of them. If that does not work, the part stays and the wrapped body is added (the status says why). Fixed when the feature is inserted.")]
        public WrapOutput Output { get; set; }

        [XmlIgnore, Browsable(false)]
        public bool NamesInFeature { get; set; }

        public string ToXml()
        {
            // The version stored is the lowest that can read these settings. 3 only when the cut
            // is turned, 2 when names are kept in the feature, otherwise 1, so files without those
            // features stay readable where 3 is not accepted.
            Version = Math.Abs(CutTurnDeg) > 1e-9 ? 3 : NamesInFeature ? 2 : 1;
            using (var w = new StringWriter())
            {
                Serializer.Serialize(w, this);
                return w.ToString();
            }
        }

        /// <summary>
        /// A deep copy made by a round trip through XML, so it passes the same version check as
        /// loading and drops every XmlIgnore property (Preview, NamesInFeature).
        /// </summary>
        public WrapSettings Clone() => FromXml(ToXml());

        public static WrapSettings FromXml(string xml)
        {
            // The version check runs before deserializing, so XML written with a version above
            // CurrentVersion is turned away instead of being read with fields missing.
            SettingsVersion.Check(xml, CurrentVersion, "Surface Wrap");
            using (var r = new StringReader(xml))
                return (WrapSettings)Serializer.Deserialize(r);
        }
    }

    // where the settings sit for this run: start point, placement, the repeat copies.
    public sealed class WrapPlacement
    {
        readonly double _scale, _zScale, _rot;
        readonly Vec2 _offset;
        readonly Vec3 _origin; // the source's mapping origin (source coordinates), subtracted before scale/rotation/offset: where the wrap sits is the origin's flat position, not the part's bounding-box corner
        public string Note;
        // The repeat copies' 2D shifts (just the first one when the settings ask for none) - the one list the solid, the mesh and the footprints share.
        public readonly List<Vec2> Shifts = new List<Vec2>();

        public WrapPlacement(WrapSettings s, FaceOutline outline)
        {
            // A zero or negative scale falls back to 1, so Inverse never divides by zero in the
            // plane.
            _scale = s.Scale > 0 ? s.Scale : 1;
            // Flip height is folded into the height factor. Z flips sign and the plane is left
            // unmirrored.
            _zScale = _scale * s.HeightScale * (s.FlipHeight ? -1 : 1);
            _rot = s.Rotation * Math.PI / 180.0;
            _offset = new Vec2(s.OffsetX, s.OffsetY);
            _origin = new Vec3(s.SourceOriginX, s.SourceOriginY, s.SourceOriginZ);
            var w = (s.SourceMaxX - s.SourceMinX) * _scale;
            var h = (s.SourceMaxY - s.SourceMinY) * _scale;
            var pitchX = s.PitchX > 0 ? s.PitchX : w;
            var pitchY = s.PitchY > 0 ? s.PitchY : h;
            // A null outline gives period 0 and is treated as an open surface.
            var period = outline?.Period ?? 0; // > 0 when the faces close round (a cylinder)

            if (s.RepeatX && period > 0 && pitchX > 0)
            {
                // whole number around: the pitch is fitted to the period; with no pitch given the wrap is scaled by the same factor so the copies still touch.
                var n = Math.Max(1, (int)Math.Round(period / pitchX));
                var fitted = period / n;
                // Only a pitch taken from the width (touching copies) rescales the wrap. A pitch
                // that was set explicitly changes the spacing and leaves the size alone.
                if (s.PitchX <= 0 && w > 0)
                {
                    // With width 30 fitted to 33.333, the factor is 1.111. Height and Z grow by
                    // the same factor, so proportions stay, and the Y pitch follows the new height
                    // when it too was left at 0.
                    var factor = fitted / pitchX;
                    _scale *= factor; _zScale *= factor; w *= factor; h *= factor;
                    if (s.PitchY <= 0) pitchY = h;
                }
                pitchX = fitted;
                Note = $"{n} repeats around ({pitchX:0.###} mm)";
            }

            // With no outline the range becomes ±1e6 mm. Any repeat count over that range then
            // trips the 2000-copy limit below.
            var a = outline != null && !outline.IsEmpty ? outline.Min : new Vec2(-1e6, -1e6);
            var b = outline != null && !outline.IsEmpty ? outline.Max : new Vec2(1e6, 1e6);
            // The margin is the diagonal of the scaled source, so it covers any rotation. With 30
            // × 40 it is 50.
            var margin = Math.Sqrt(w * w + h * h); // copies that touch the shape only by a corner still count
            var i0 = 0; var i1 = 0; var j0 = 0; var j1 = 0;
            if (s.RepeatX && pitchX > 1e-9)
            {
                // closed surfaces: exactly one turn of copies; otherwise count past the edges by the margin
                var start = period > 0 ? outline.PeriodStart : a.X;
                var end = period > 0 ? outline.PeriodStart + period : b.X;
                // i0 and i1 are computed first and then overwritten for closed surfaces, so on a
                // closed surface the margin has no effect.
                i0 = (int)Math.Floor((start - margin - _offset.X) / pitchX);
                i1 = (int)Math.Ceiling((end + margin - _offset.X) / pitchX);
                // On a closed surface the count is exactly n, indices 0 to n-1. The pitch was
                // fitted, so period / pitchX rounds back to n and no copy overlaps the first one
                // after a turn.
                if (period > 0) { i0 = 0; i1 = (int)Math.Round(period / pitchX) - 1; }
            }
            if (s.RepeatY && pitchY > 1e-9)
            {
                j0 = (int)Math.Floor((a.Y - margin - _offset.Y) / pitchY);
                j1 = (int)Math.Ceiling((b.Y + margin - _offset.Y) / pitchY);
            }
            // The product is taken in long to avoid int overflow on huge index ranges. With no
            // repeat on either axis the loops below give the single zero shift.
            if ((long)(i1 - i0 + 1) * (j1 - j0 + 1) > 2000L)
                throw new InvalidOperationException("Too many repeats: increase the pitch or the scale.");
            for (var j = j0; j <= j1; j++)
                for (var i = i0; i <= i1; i++)
                    Shifts.Add(new Vec2(i * pitchX, j * pitchY));
        }

        // source position -> model position on the surface (Z = the height)
        public Vec3 Apply(Vec3 p, Vec2 shift)
        {
            // The origin is removed before scaling, so Scale and Rotation pivot about the mapping
            // origin.
            p -= _origin; // referenced to the source's mapping origin (the flat's origin for an Unwrap-modelled source)
            var xy = new Vec2(p.X * _scale, p.Y * _scale).Rotated(_rot) + _offset + shift;
            return new Vec3(xy.X, xy.Y, p.Z * _zScale);
        }

        public Vec3 Inverse(Vec3 m, Vec2 shift)
        {
            // This undoes Apply step by step in reverse order. A zero height factor maps every Z
            // to the origin's height.
            var xy = (new Vec2(m.X, m.Y) - _offset - shift).Rotated(-_rot) * (1 / _scale);
            return new Vec3(xy.X, xy.Y, Math.Abs(_zScale) > 1e-12 ? m.Z / _zScale : 0) + _origin;
        }

        // 2D footprints of all copies, in the frame plane
        public IEnumerable<Vec2[]> Footprint(WrapSettings s)
        {
            foreach (var shift in Shifts)
                foreach (var curve in s.Footprint)
                {
                    // Points are stored flat as x, y pairs. An odd trailing value is ignored.
                    var n = curve.Points.Length / 2;
                    var a = new Vec2[n];
                    for (var i = 0; i < n; i++)
                    {
                        // Footprints are taken at height 0, so only the plane part of Apply
                        // matters here.
                        var m = Apply(new Vec3(curve.Points[2 * i], curve.Points[2 * i + 1], 0), shift);
                        a[i] = new Vec2(m.X, m.Y);
                    }
                    // Copies come out shift by shift, with every footprint curve of one copy
                    // before the next copy begins.
                    yield return a;
                }
        }
    }

    // The target surface as a function of (x, y) - evaluated on demand on a regular grid and interpolated in between; the normals come from the neighbouring grid points, turned to the outward side.
    public sealed class FrameField
    {
        readonly Func<Vec2, Vec3?> _point;
        /// <summary>
        /// Nodes are cached, including null results, so a failed or outside point is evaluated only
        /// once. The cache grows with every cell touched and is never cleared.
        /// </summary>
        readonly Dictionary<(int, int), Vec3?> _nodes = new Dictionary<(int, int), Vec3?>();
        readonly Dictionary<(int, int), Vec3?> _normals = new Dictionary<(int, int), Vec3?>();
        readonly double _h;
        readonly Vec2 _origin;
        double _sign;

        public int NodeCount => _nodes.Count;

        // point(xy) - where the surface is at that position (null outside the face or on a failed evaluation)
        // outward - the outward direction at a position, used once at the probe to pick the orientation; a null result keeps the grid's own orientation
        public FrameField(Func<Vec2, Vec3?> point, Func<Vec2, Vec3?> outward, double h, Vec2 origin, Vec2 probe)
        {
            _point = point;
            // The grid step is clamped to at least 0.001 mm, so the cell index never divides by
            // zero.
            _h = Math.Max(0.001, h);
            _origin = origin;
            var n = RawNormal(Cell(probe));
            var o = outward(probe);
            // If either normal at the probe is missing, the sign stays +1.
            _sign = n.HasValue && o.HasValue && n.Value.Dot(o.Value) < 0 ? -1 : 1; // the grid normal is turned to agree with the outward direction at the probe
        }

        (int, int) Cell(Vec2 m) => (
            (int)Math.Round((m.X - _origin.X) / _h),
            (int)Math.Round((m.Y - _origin.Y) / _h));

        Vec3? Node(int i, int j)
        {
            if (_nodes.TryGetValue((i, j), out var known)) return known;
            var p = _point(new Vec2(_origin.X + i * _h, _origin.Y + j * _h));
            _nodes[(i, j)] = p;
            return p;
        }

        // the surface normal at a grid point (from the neighbours), unscaled
        Vec3? RawNormal((int i, int j) c)
        {
            // A missing neighbour falls back to the centre node, so the normal becomes a one-sided
            // difference at face edges. If the centre is missing too, the result is null.
            var px = Node(c.i + 1, c.j) ?? Node(c.i, c.j);
            var mx = Node(c.i - 1, c.j) ?? Node(c.i, c.j);
            var py = Node(c.i, c.j + 1) ?? Node(c.i, c.j);
            var my = Node(c.i, c.j - 1) ?? Node(c.i, c.j);
            if (px == null || mx == null || py == null || my == null) return null;
            // The cross product of the X and Y central differences gives the normal of the grid's
            // own orientation. The sign is applied later in NodeNormal.
            var n = (px.Value - mx.Value).Cross(py.Value - my.Value);
            return n.Length > 1e-30 ? n.Normalized() : (Vec3?)null;
        }

        Vec3? NodeNormal(int i, int j)
        {
            if (_normals.TryGetValue((i, j), out var known)) return known;
            var n = RawNormal((i, j));
            // The normal is cached after the sign is applied. The sign is set in the constructor,
            // so it never changes for the life of the field.
            return _normals[(i, j)] = n.HasValue ? n.Value * _sign : (Vec3?)null;
        }

        // Point and unit normal at (x, y), interpolated over the four surrounding grid cells; the normal is normalized after interpolation (Gouraud). Null outside the face or where a node could not be evaluated.
        public (Vec3 point, Vec3 normal)? At(Vec2 m)
        {
            var fi = (m.X - _origin.X) / _h; var fj = (m.Y - _origin.Y) / _h;
            var i = (int)Math.Floor(fi); var j = (int)Math.Floor(fj);
            // u and v lie in [0, 1). At x = origin + 2.25·h, the cell index i is 2 and u is 0.25.
            var u = fi - i; var v = fj - j;
            var p00 = Node(i, j); var p10 = Node(i + 1, j); var p01 = Node(i, j + 1); var p11 = Node(i + 1, j + 1);
            var n00 = NodeNormal(i, j); var n10 = NodeNormal(i + 1, j); var n01 = NodeNormal(i, j + 1); var n11 = NodeNormal(i + 1, j + 1);
            // All four corner nodes and their normals must exist, so a cell is dropped if even one
            // corner lies off the face. Points near a face border can therefore come back null.
            if (p00 == null || p10 == null || p01 == null || p11 == null || n00 == null || n10 == null || n01 == null || n11 == null)
                return null;
            var point = p00.Value * ((1 - u) * (1 - v)) + p10.Value * (u * (1 - v)) + p01.Value * ((1 - u) * v) + p11.Value * (u * v);
            var normal = n00.Value * ((1 - u) * (1 - v)) + n10.Value * (u * (1 - v)) + n01.Value * ((1 - u) * v) + n11.Value * (u * v);
            // The weighted normal is not unit length between nodes and is normalized here.
            // Opposing normals could in principle cancel to near zero.
            return (point, normal.Normalized());
        }
    }
}
