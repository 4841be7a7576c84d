/*
 * Three point generators, for concentric rings, straight rays and spiral arms, expose their
 * settings as property-grid fields plus one draggable handle at their centre. Each generator makes
 * its curves the same way: on every Curves call it copies its current settings into a new matching
 * crease shape and returns that shape's curves for the given frame. Nothing is cached, so edits
 * take effect on the next call. The handle and the X and Y properties are the same state, so
 * dragging the handle rewrites the centre.
 */
using System; using System.Collections.Generic; using System.Linq;
using System.ComponentModel; using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>Concentric rings around a centre (a vase's rims).</summary>
    public sealed class GenRings : PointGenerator
    {
        [Category("2 Rings"), DisplayName("Centre X (mm)")] public double X { get; set; }
        [Category("2 Rings"), DisplayName("Centre Y (mm)")] public double Y { get; set; }
        [Category("2 Rings"), DisplayName("Ring spacing (mm)")] public double RingSpacing { get; set; } = 6;
        [Category("2 Rings"), DisplayName("Rings"), Description("How many rings (0 = out to the faces' far corner).")] public int Count { get; set; } = 3;
        [Category("2 Rings"), DisplayName("First radius (mm)"), Description("Radius of the innermost ring (0 = one ring spacing).")] public double First { get; set; }
        /// <summary>
        /// HandleCount is hidden from the property grid. Because there is one handle, GetHandle and
        /// SetHandle ignore the index i, and any value reads or moves the centre.
        /// </summary>
        [Browsable(false)] public override int HandleCount => 1;
        public override Vec2 GetHandle(int i) => new Vec2(X, Y);
        public override void SetHandle(int i, Vec2 p) { X = p.X; Y = p.Y; }
        /// <summary>
        /// RingSpacing is passed on as the crease's Spacing. Count and First go through unchanged,
        /// zeros included, so their zero-means-default meanings depend on CreaseRings.
        /// </summary>
        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f) =>
            new CreaseRings { Name = Name, X = X, Y = Y, Spacing = RingSpacing, First = First, Count = Count }.Curves(f);
    }

    /// <summary>Straight rays from a centre to the surface's edge.</summary>
    public sealed class GenRays : PointGenerator
    {
        [Category("2 Rays"), DisplayName("Centre X (mm)")] public double X { get; set; }
        [Category("2 Rays"), DisplayName("Centre Y (mm)")] public double Y { get; set; }
        [Category("2 Rays"), DisplayName("Rays")] public int Count { get; set; } = 12;
        [Category("2 Rays"), DisplayName("Inner radius (mm)")] public double Inner { get; set; } = 6;
        [Category("2 Rays"), DisplayName("First ray (°)")] public double Direction { get; set; }
        [Browsable(false)] public override int HandleCount => 1;
        public override Vec2 GetHandle(int i) => new Vec2(X, Y);
        public override void SetHandle(int i, Vec2 p) { X = p.X; Y = p.Y; }
        /// <summary>
        /// Direction becomes the crease's Angle, in degrees by its display name. Count and Inner go
        /// through as they are.
        /// </summary>
        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f) =>
            new CreaseRays { Name = Name, X = X, Y = Y, Count = Count, Angle = Direction, Inner = Inner }.Curves(f);
    }

    /// <summary>One or more spiral arms from a centre.</summary>
    public sealed class GenSpiral : PointGenerator
    {
        [Category("2 Spiral"), DisplayName("Centre X (mm)")] public double X { get; set; }
        [Category("2 Spiral"), DisplayName("Centre Y (mm)")] public double Y { get; set; }
        [Category("2 Spiral"), DisplayName("Turn spacing (mm)")] public double TurnSpacing { get; set; } = 6;
        [Category("2 Spiral"), DisplayName("Arms")] public int Arms { get; set; } = 1;
        [Category("2 Spiral"), DisplayName("Start (°)")] public double Direction { get; set; }
        [Category("2 Spiral"), DisplayName("Clockwise")] public bool Clockwise { get; set; }
        [Category("2 Spiral"), DisplayName("Inner radius (mm)")] public double Inner { get; set; }
        [Browsable(false)] public override int HandleCount => 1;
        public override Vec2 GetHandle(int i) => new Vec2(X, Y);
        public override void SetHandle(int i, Vec2 p) { X = p.X; Y = p.Y; }
        /// <summary>
        /// TurnSpacing becomes Spacing and Direction becomes Angle. Arms, Clockwise, Inner and Name
        /// are copied unchanged.
        /// </summary>
        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f) =>
            new CreaseSpiral { Name = Name, X = X, Y = Y, Spacing = TurnSpacing, Arms = Arms, Angle = Direction, Clockwise = Clockwise, Inner = Inner }.Curves(f);
    }
}
