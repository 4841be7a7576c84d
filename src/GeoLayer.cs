using System.ComponentModel;

namespace AdvancedSurfaceTools {
    // One surface layer: a formula giving the height it adds, in mm, from
    // x, y (position on the faces, mm), c (cell size) and L (the length
    // around a closed surface, else 0).
    public class GeoLayer {
        [Category("1 Layer"), DisplayName("Enabled")]
        public bool Enabled { get; set; } = true;
        [Category("1 Layer"), DisplayName("Name")]
        public string Name { get; set; } = "Layer";
        [Category("2 Height"), DisplayName("Formula (mm)"), Description(
            "Height added everywhere, in mm, from x, y (position on the faces, mm), c (cell size) and L " +
            "(the length around a closed surface, else 0: sin(2*pi*x/L*6) closes with 6 waves). " +
            "Functions: sin cos tan asin acos atan atan2 sqrt abs exp ln log10 floor ceil frac sign " +
            "min max pow mod clamp lerp step smoothstep noise(x, y) (0…1, blobs of about 1 unit: " +
            "noise(x/15, y/15) gives 15 mm blobs); constants pi, e; angles in radians.")]
        public string Expression { get; set; } = "0.3 * sin(2*pi*x/20)";
        /// <summary>
        /// A filled diamond marks an enabled layer and a hollow one a disabled layer, so the list
        /// shows the state at a glance.
        /// </summary>
        public override string ToString() { return (Enabled ? "◆" : "◇") + " " + Name; }
    }
}
