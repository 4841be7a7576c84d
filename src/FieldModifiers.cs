/*
 * Modifiers that turn a point on the faces (map mm) into an influence weight or a raw height,
 * given an optional FaceOutline whose positive Period marks a closed surface whose X coordinate
 * wraps. NoiseField interpolates hashed lattice values and wraps its lattice so the seam matches.
 * ImageField samples a PNG that is decoded on first use and cached until the bytes change.
 * FormulaField and LayerFormula compile their text once and cache either the expression or the
 * error until the formula is replaced. KeepOutZone is the abstract base for zones with a signed
 * distance, a polygon outline and optional drag handles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A smooth pseudo-random field (0..1): noise blobs of a set size, seamless around closed surfaces.
    /// </summary>
    public class NoiseField : Modifier
    {
        [Category("3 Source"), DisplayName("Feature size (mm)"), Description("Typical size of the noise blobs.")]
        public double Scale { get; set; } = 20;

        [Category("3 Source"), DisplayName("Seed"), Description("Change for a different random variation.")]
        public int Seed { get; set; } = 1;

        public NoiseField()
        {
        }

        public override double Weight(Vec2 p, FaceOutline outline)
        {
            // A non-positive scale gives zero weight everywhere and keeps the divisions below away
            // from zero.
            if (Scale <= 0) return 0;
            int cells = 0; double cell = Scale; double shift = 0;
            if (outline != null && outline.Period > 0)
            {
                // Rounds to a whole number of cells around the surface, at least one: Period 100
                // with Scale 30 gives 3 cells of 33.3 mm, and Period 10 with Scale 30 rounds to 0
                // and is raised to 1 cell of 10 mm.
                cells = Math.Max(1, (int)Math.Round(outline.Period / Scale));
                cell = outline.Period / cells; // whole cells around the surface: the seam lines up
                shift = outline.PeriodStart;
                p = outline.Wrap(p);
            }
            // Only X wraps, so v always uses the unadjusted Scale, while u is counted from
            // PeriodStart in the adjusted cell width.
            double u = (p.X - shift) / cell;
            double v = p.Y / Scale;
            int x0 = (int)Math.Floor(u), y0 = (int)Math.Floor(v);
            double fx = u - x0, fy = v - y0;
            // Smoothstep 3f²−2f³ has zero slope at cell borders, so the interpolated field has no
            // creases along lattice lines.
            fx = fx * fx * (3 - 2 * fx);
            fy = fy * fy * (3 - 2 * fy);
            int x0w = x0, x1w = x0 + 1;
            // Positive modulo maps lattice columns into 0..cells−1: x0 = −1 with 3 cells becomes
            // 2, and the last column's right neighbour becomes 0, so values meet at the seam.
            if (cells > 0) { x0w = ((x0w % cells) + cells) % cells; x1w = ((x1w % cells) + cells) % cells; }
            double a = Hash(x0w, y0), b = Hash(x1w, y0);
            double c = Hash(x0w, y0 + 1), d = Hash(x1w, y0 + 1);
            // Bilinear blend of the four corner hashes written out in expanded form; the result
            // stays between the smallest and largest corner, so within 0..1.
            return a + (b - a) * fx + (c - a) * fy + (a - b - c + d) * fx * fy;
        }

        private double Hash(int x, int y)
        {
            unchecked
            {
                // Unchecked lets the multiplications wrap on overflow; the Seed term shifts the
                // whole lattice, so another seed gives another pattern.
                int h = x * 374761393 + y * 668265263 + Seed * 1274126177;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                h = h ^ (int)((uint)h >> 16);
                // The low 24 bits divided by 2^24 give a value in [0, 1).
                return ((uint)h & 0xFFFFFF) / 16777216.0; // 0..1, smooth when interpolated
            }
        }
    }

    /// <summary>
    /// An imported image as the influence, placed on the selected faces by its own centre,
    /// width and rotation. Bright = full influence.
    /// </summary>
    public class ImageField : Modifier
    {
        [Category("3 Source"), DisplayName("Image"), ReadOnly(true), Description("The image file it was loaded from (a copy is stored).")]
        public string ImageName { get; set; } = "";

        [Category("3 Source"), DisplayName("Centre X (mm)")]
        public double X { get; set; }

        [Category("3 Source"), DisplayName("Centre Y (mm)")]
        public double Y { get; set; }

        [Category("3 Source"), DisplayName("Width (mm)"), Description("The image's width on the faces; the height follows its aspect.")]
        public double Width { get; set; } = 50;

        [Category("3 Source"), DisplayName("Rotation (°)")]
        public double Rotation { get; set; }

        [Category("3 Source"), DisplayName("Tile"), Description("Repeat the image beyond its edges.")]
        public bool Tile { get; set; }

        [Browsable(false)]
        public byte[] ImagePng
        {
            get => _png;
            // Replacing the bytes drops the decoded field, so the next Field call decodes the new
            // image.
            set { _png = value; _field = null; }
        }

        private byte[] _png;
        private HeightField _field;

        private HeightField Field()
        {
            // Decodes once, on first use; with null or empty bytes the field stays null, Weight
            // returns 0 and HeightMm falls back to Width.
            if (_field == null && _png != null && _png.Length > 0)
                _field = HeightField.FromPng(_png, 0, false);
            return _field;
        }

        public double HeightMm
        {
            get
            {
                var f = Field();
                // Height follows the field's aspect: a field 200 wide and 100 high at Width 50
                // gives 25 mm.
                return f == null ? Width : Width * f.Height / f.Width;
            }
        }

        public override double Weight(Vec2 p, FaceOutline outline)
        {
            var f = Field();
            if (f == null || Width <= 0) return 0;
            if (outline != null && outline.Period > 0)
                p = new Vec2(p.X - outline.Period * Math.Round((p.X - X) / outline.Period), p.Y); // nearest copy of the image
            // Rotating by −Rotation brings the point into the image's own axes, centred on (X, Y).
            var q = new Vec2(p.X - X, p.Y - Y).Rotated(-Rotation * Math.PI / 180);
            // Maps the image's left edge to 0 and right edge to 1, and its top edge (q.Y =
            // +HeightMm/2) to 0, counting downwards.
            double w = f.Sample(q.X / Width + 0.5, 0.5 - q.Y / HeightMm, Tile);
            return double.IsNaN(w) ? 0 : w;
        }

        /// <summary>Place to cover a UV map frame.</summary>
        public void Place(UvFrame frame)
        {
            // Centres the image on the frame at the frame's width, unrotated and untiled.
            Width = frame.WidthMm;
            X = frame.MinX + frame.WidthMm / 2;
            Y = frame.MaxY - frame.HeightMm / 2;
            Rotation = 0;
            Tile = false;
        }

        public override int HandleCount => 2;

        /// <summary>
        /// Handle 0 is the centre; handle 1 lies half a width from it along the rotation direction.
        /// </summary>
        public override Vec2 GetHandle(int i) =>
            i == 0 ? new Vec2(X, Y) :
            new Vec2(X + Math.Cos(Rotation * Math.PI / 180) * Width / 2, Y + Math.Sin(Rotation * Math.PI / 180) * Width / 2);

        public override void SetHandle(int i, Vec2 p)
        {
            if (i == 0) { X = PointAttractor.Round(p.X); Y = PointAttractor.Round(p.Y); return; }
            // Dragging handle 1 sets the width to twice its distance from the centre, at least 0.1
            // mm, and leaves the rotation unchanged.
            Width = PointAttractor.Round(Math.Max(0.1, 2 * (p - new Vec2(X, Y)).Length));
        }
    }

    /// <summary>
    /// Formula modifier: the influence follows a math formula in X and Y (mm, any value;
    /// cyclic surfaces: sin(2*pi*x/L) fits).
    /// </summary>
    public class FormulaField : Modifier
    {
        private string _formula = "0.5 + 0.5*sin(2*pi*x/20)";
        private GeoExpression _compiled;
        private string _error;

        [Category("3 Source"), DisplayName("Formula"), Description("Influence 0…1 at x, y (mm on the faces); L = the length around a closed surface (else 0). Functions: sin cos tan asin acos atan atan2 sqrt abs exp ln log10 floor ceil frac sign min max pow mod clamp lerp step smoothstep noise(x, y); constants pi, e. E.g. 0.5 + 0.5*sin(2*pi*x/20), step(0, sin(2*pi*y/10)), noise(x/15, y/15).")]
        public string Formula
        {
            get => _formula;
            // Null becomes an empty string, and clearing both caches makes the next Compile try
            // the new text.
            set { _formula = value ?? ""; _compiled = null; _error = null; }
        }

        [Category("3 Source"), DisplayName("Status"), Description("'OK' or what is wrong with the formula."), XmlIgnore, ReadOnly(true)]
        public string Status
        {
            // The getter compiles on demand so the grid shows the current error; the empty setter
            // discards any value written back.
            get { Compile(); return _error ?? "OK"; }
            set { }
        }

        private GeoExpression Compile()
        {
            // A failed formula stays failed until Formula is set again, and only FormatException
            // is turned into an error message.
            if (_compiled != null || _error != null) return _compiled;
            try { _compiled = GeoExpression.Compile(_formula, new[] { "x", "y", "L" }); }
            catch (FormatException fe) { _error = fe.Message; }
            return _compiled;
        }

        public override double Weight(Vec2 p, FaceOutline outline)
        {
            var expr = Compile();
            if (expr == null) return 0;
            // L is the outline's period, or 0 without a closed outline; NaN becomes 0, but the
            // value is not clamped to 0..1.
            double v = expr.Eval(new[] { p.X, p.Y, outline?.Period ?? 0 });
            return double.IsNaN(v) ? 0 : v;
        }
    }

    /// <summary>
    /// Formula layer: a height in mm added everywhere, from a math formula in x, y,
    /// the cell size c and L.
    /// </summary>
    public class LayerFormula : Modifier
    {
        private static readonly string[] Variables = { "x", "y", "c", "L" };
        private string _formula = "0.3 * sin(2*pi*x/20)";
        private GeoExpression _compiled;
        private string _error;

        /// <summary>
        /// Starts as a layer target with both near and far values 0; the height comes from
        /// RawValue.
        /// </summary>
        public LayerFormula()
        {
            GeoEffect = GeoTarget.Layer;
            NearValue = 0;
            FarValue = 0;
        }

        public override bool BlendsValues => false;

        [Category("3 Source"), DisplayName("Formula (mm)"), Description("Height added everywhere, in mm, from x, y (position on the faces, mm), c (cell size) and L (the length around a closed surface, else 0: sin(2*pi*x/L*6) closes with 6 waves). Functions: sin cos tan asin acos atan atan2 sqrt abs exp ln log10 floor ceil frac sign min max pow mod clamp lerp step smoothstep noise(x, y) (0…1, blobs of about 1 unit: noise(x/15, y/15) gives 15 mm blobs); constants pi, e; angles in radians.")]
        public string Formula
        {
            get => _formula;
            set { _formula = value ?? ""; _compiled = null; _error = null; }
        }

        [Category("3 Source"), DisplayName("Status"), Description("'OK' or what is wrong with the formula."), XmlIgnore, ReadOnly(true)]
        public string Status
        {
            get { Compile(); return _error ?? "OK"; }
            set { }
        }

        [Browsable(false), XmlIgnore]
        public double CellSize { get; set; }

        [Browsable(false), XmlIgnore]
        public string Error
        {
            get { Compile(); return _error; }
        }

        private GeoExpression Compile()
        {
            if (_compiled != null || _error != null) return _compiled;
            // Blank text is recorded as the error "empty" without calling the compiler.
            if (string.IsNullOrWhiteSpace(_formula)) { _error = "empty"; return null; }
            try { _compiled = GeoExpression.Compile(_formula, Variables); }
            catch (FormatException fe) { _error = fe.Message; }
            return _compiled;
        }

        /// <summary>
        /// Constant full weight: where the height applies is not shaped, only its value by
        /// RawValue.
        /// </summary>
        public override double Weight(Vec2 p, FaceOutline outline) => 1;

        public override double? RawValue(Vec2 p, FaceOutline outline)
        {
            var expr = Compile();
            if (expr == null) return 0;
            // Values must follow the order of Variables (x, y, c, L); CellSize is set from outside
            // and is not serialised.
            double v = expr.Eval(new[] { p.X, p.Y, CellSize, outline?.Period ?? 0 });
            return double.IsNaN(v) ? 0 : v;
        }
    }

    /// <summary>
    /// A keep-out zone on the faces.
    /// </summary>
    [XmlInclude(typeof(KeepOutRectangle)), XmlInclude(typeof(KeepOutCircle))]
    public abstract class KeepOutZone
    {
        [Category("1 Keep-out"), DisplayName("Name")]
        public string Name { get; set; }

        [Category("1 Keep-out"), DisplayName("Enabled")]
        public bool Enabled { get; set; } = true;

        public abstract bool Contains(Vec2 p, double margin);

        /// <summary>Euclidean distance to the zone (negative inside) — the falloff around it follows that.</summary>
        public abstract double SignedDistance(Vec2 p);

        public abstract Vec2[] Polygon(int segments);

        /// <summary>
        /// Zones have no drag handles unless a subclass overrides these three members.
        /// </summary>
        [Browsable(false)] public virtual int HandleCount => 0;
        public virtual Vec2 GetHandle(int i) => default(Vec2);
        public virtual void SetHandle(int i, Vec2 p) { }

        /// <summary>
        /// A filled square marks an enabled zone, an empty one a disabled zone.
        /// </summary>
        public override string ToString() => (Enabled ? "■" : "□") + " " + Name;
    }
}
