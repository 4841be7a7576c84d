/*
 * What one Surface Displace analysis or build found: the faces' layout and mapping for the editor,
 * the grid, height and timing statistics of the build, the pull-direction check, whether the result
 * closed into the solid, and where it came from (built, the cache or the preview). ToString is the
 * summary the page reports after OK.
 */
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    /// <summary>The result of one Surface Displace analysis or build.</summary>
    public class DisplaceResult
    {
        // The faces as analysed: what the canvas and the paint map take.
        public FaceOutline Outline;
        public Vec2 Min, Max;
        public MappingMode Mode;
        public string Info;
        public int Faces;
        public UvLayout Layout;
        public List<DisplaceFace> Data;
        public DisplaceDomain Domain;
        public string Feature;

        // The build.
        public int Tiles, Pieces, Bodies;
        public long Samples;
        public bool Capped, Limited;
        public double SpacingMm, MaxHeightMm, EdgeDeviationMm, Seconds;
        public bool SolidClosed;
        public string SolidNote;

        // The pull-direction check.
        public bool Pulled;
        public double PullLeastDeg, PullKept;
        public int PullUnder;
        public List<Vec3> PullMarks;
        public string PullNote;

        // Where the bodies came from, and the host's share of the time.
        public bool Cancelled, FromCache, FromPreview, PiecesFromCache;
        public double FeatureSeconds, RegenerateSeconds, NameSeconds;
        public int Regenerations;

        public override string ToString()
        {
            string text = $"{Faces} face(s), {Tiles} tile(s), {Samples:N0} samples at {SpacingMm:0.###} mm → {Bodies} bod{(Bodies == 1 ? "y" : "ies")}, max height {MaxHeightMm:0.###} mm"
                + $"\n{Seconds:0.0} s"
                + (FeatureSeconds > 0 ? $" · SOLIDWORKS {FeatureSeconds:0.0} s ({Regenerations}× rebuild {RegenerateSeconds:0.0} s, naming {NameSeconds:0.0} s)" : "")
                + (Capped ? " · ⚠ the sample limit was reached (fine detail smoothed)" : "")
                + (EdgeDeviationMm > 0 ? $" · edges within {EdgeDeviationMm:0.####} mm" : "")
                + (Info != null ? " · " + Info : "")
                + (SolidClosed ? " · sewn into the solid" : "")
                + (SolidNote != null ? " · ⚠ " + SolidNote : "")
                + (Pulled ? (PullUnder > 0 ? " · ⚠ " : " · ") + "Pull: " + PullNote : "");
            if (FromCache) text = "From the cache (nothing it depends on changed since it was built) · " + text;
            else if (FromPreview) text = "The preview's build (not built again) · " + text;
            else if (PiecesFromCache) text = "The pieces from the cache, sewn into the solid again · " + text;
            if (Cancelled) return "Cancelled — the feature shows no displacement until the next update.\n" + text;
            return text;
        }
    }
}
