/*
 * Turns appearance settings into preview material values and lays out image texture coordinates.
 * RenderMaterialDef carries the values. Apply fills them from the appearance's shader and file
 * names and its numeric settings, using IsMetal for the metal flag, and Describe prints them on
 * one line. ImageUvs walks the bodies' triangles and writes CornerUV for every triangle whose
 * material slot is tiled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public sealed class RenderMaterialDef
    {
        public string Name = "Default";
        public double R = 0.8, G = 0.8, B = 0.8;
        public double Metallic, Roughness = 0.5, Transparency, Ior = 1.5, Emission;
        public string Texture;          // albedo map
        public double TexWidthMm, TexHeightMm, TexAngleDeg;
        public string NormalMap;        // normal or height map
        /// <summary>
        /// True only with an albedo or normal map and both tile sizes positive, which also keeps
        /// the divisions in ImageUvs away from zero.
        /// </summary>
        public bool Tiled { get { return (!string.IsNullOrEmpty(Texture) || !string.IsNullOrEmpty(NormalMap)) && TexWidthMm > 0 && TexHeightMm > 0; } }
    }

    /// <summary>
    /// SOLIDWORKS appearance -> preview material parameters, pure math: metal detection by name,
    /// roughness from roughness, specular and reflectivity, and clamped transparency, IOR and
    /// emission.
    /// </summary>
    public static class RenderLook
    {
        static readonly string[] Metals = { "metal", "chrom", "steel", "alumin", "brass", "bronze",
            "copper", "gold", "silver", "nickel", "titan", "zinc", "iron", "lead", "platin", "tungsten",
            "magnesium", "galvan" };

        public static bool IsMetal(string shader, string file)
        {
            // Shader and file names are searched together in lower case as substrings, so "brushed
            // aluminum" in either one hits "alumin".
            string s = (shader + " " + file).ToLowerInvariant();
            // Plastics and painted or powder-coated surfaces are not metals, whatever else the name says.
            if (s.Contains("plastic") || s.Contains("paint") || s.Contains("powdercoat")
                || s.Contains("powder coat"))
                return false;
            foreach (string m in Metals)
                if (s.Contains(m) && !(m == "lead" && s.Contains("leather")))
                    return true;
            return false;
        }

        /// <summary>
        /// Fills the material's metal, roughness, transparency, IOR and emission values. Weak
        /// specular and reflectivity on a non-metal give a matte surface; blurry reflections
        /// (or, when unknown, roughness above 0.75) map roughness into one band; otherwise a
        /// glossy and a dull mapping are blended by reflectivity.
        /// </summary>
        public static void Apply(RenderMaterialDef m, string shader, string file,
            double roughness, double specular, double reflectivity, double transparency,
            double ior, double emission, bool? blurry)
        {
            // NaN clamps to the lower bound, so a missing value reads as 0.
            double Clamp(double v, double lo, double hi) { return Double.IsNaN(v) ? lo : Math.Max(lo, Math.Min(hi, v)); }
            roughness = Clamp(roughness, 0, 1);
            specular = Clamp(specular, 0, 1);
            reflectivity = Clamp(reflectivity, 0, 1);
            m.Metallic = IsMetal(shader, file) ? 1.0 : 0.0;
            // With blurry null, roughness 0.8 picks the band and gives 0.45 + 0.30 * 0.8 = 0.69.
            bool bridge = blurry ?? roughness > 0.75;
            // Metals never take the matte branch, whatever their specular and reflectivity.
            if (specular < 0.05 && reflectivity < 0.02 && m.Metallic == 0)
                m.Roughness = 0.9; // matte
            else if (bridge)
            {
                // Blurry reflections: one 0.45-0.75 band driven by roughness.
                m.Roughness = 0.45 + 0.30 * roughness;
            }
            else
            {
                // r1 is the glossy mapping and r2 the dull one. For a non-metal with specular 0.5,
                // roughness 0.2, reflectivity 0.075 and no transparency: r1 = 0.14, r2 = 0.39,
                // shine = 0.5, and the result is 0.39 - 0.25 * 0.5 = 0.265.
                double r1 = 0.08 + 0.12 * (1 - specular),
                       r2 = 0.25 + 0.20 * (1 - specular) + 0.20 * roughness;
                // Metals and transparent materials take the glossy mapping fully,
                // others blend towards it by reflectivity.
                double shine = m.Metallic > 0 || transparency > 0.05
                    ? 1.0 : Math.Min(1.0, reflectivity / 0.15);
                // Shine 1 gives r1 and shine 0 gives r2; reflectivity of 0.15 or more counts as
                // fully glossy.
                m.Roughness = r2 + (r1 - r2) * shine;
            }
            m.Transparency = Clamp(transparency, 0, 1);
            // An IOR outside 1.01 to just under 4, or NaN, falls back to 1.5.
            m.Ior = ior >= 1.01 && ior < 4 ? ior : 1.5;
            // Emission has no upper limit; negatives and NaN become 0.
            m.Emission = Math.Max(0, Double.IsNaN(emission) ? 0 : emission);
        }

        /// <summary>
        /// Image-map UVs for tiled materials: each corner's base coordinates (CornerUV2, scaled
        /// by tileMm to millimetres) are rotated by the material's texture angle and divided by
        /// its texture width and height into CornerUV. Returns the number of triangles mapped.
        /// </summary>
        public static int ImageUvs(IList<RenderBody> bodies, IList<RenderMaterialDef> materials, double tileMm)
        {
            int assigned = 0;
            foreach (RenderBody b in bodies)
            {
                // Bodies without both UV arrays, or with too few base coordinates for their
                // corners, are skipped whole.
                if (b.CornerUV2 == null || b.CornerUV == null || b.CornerUV2.Length < b.Tris.Count * 2) continue;
                for (int t = 0; t < b.TriangleCount; t++)
                {
                    int mi = b.TriMaterial[t];
                    // Triangles with an out-of-range slot or an untiled material keep their
                    // existing CornerUV values.
                    if (mi < 0 || mi >= materials.Count || !materials[mi].Tiled) continue;
                    var md = materials[mi];
                    double th = md.TexAngleDeg * Math.PI / 180;
                    double co = Math.Cos(th), si = Math.Sin(th);
                    for (int k = 0; k < 3; k++)
                    {
                        // Corner k of triangle t stores u at 2 * (3t + k) and v just after it.
                        int idx = 2 * (3 * t + k);
                        double u = b.CornerUV2[idx] * tileMm, v = b.CornerUV2[idx + 1] * tileMm;
                        // Rotation comes first, then division by the tile size gives repeats: base
                        // (0.5, 0) with tileMm 100, angle 0 and width 25 mm gives u = 50 / 25 = 2.
                        double ur = co * u + si * v, vr = -si * u + co * v;
                        b.CornerUV[idx] = ur / md.TexWidthMm;
                        b.CornerUV[idx + 1] = vr / md.TexHeightMm;
                    }
                    assigned++;
                }
            }
            return assigned;
        }

        public static string Describe(RenderMaterialDef m)
        {
            // The invariant culture keeps the decimal point fixed whatever the user's locale, and
            // metal prints as 0 or 1.
            return string.Format(CultureInfo.InvariantCulture,
                "metal {0:0}, rough {1:0.00}, clear {2:0.00}, ior {3:0.00}, glow {4:0.00}",
                m.Metallic, m.Roughness, m.Transparency, m.Ior, m.Emission);
        }
    }
}
