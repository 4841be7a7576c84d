/*
 * Holds the outcome of analyzing a surface and generating shapes on it, as plain public fields
 * with no logic beyond building a report. FaceAnalysis carries the mapping mode, extents, outline,
 * mapper and any tool, web and skin bodies. GenerateResult extends it with shape counts, timings,
 * the sketch or body output and the pull result, and turns them into report text. GenerateProgress
 * carries a phase name with done and total counts.
 */
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    // How the surface was analyzed, shared by the sketch build and the body build.
    public class FaceAnalysis
    {
        public MappingMode Mode;
        public Vec2 ExtentMin, ExtentMax;
        public FaceOutline Outline;
        public string Label;
        public string MapperInfo;       // per-mode solve summary
        public double AreaMm2;
        public SurfaceMapper Mapper;    // the mode's solution, kept for 3D body construction
        public List<SolidWorks.Interop.sldworks.Body2> ReliefTools;
        public List<SolidWorks.Interop.sldworks.Body2> ParallelWebs;
        public List<SolidWorks.Interop.sldworks.Body2> SkinSheets;
        public int SkinSheetCount;
        public List<int> SkinSheetFace;
        public List<double> SkinSheetAt;
        public bool SkinTagged;
        public bool NamesKept;
        public bool NamedByTable;
        public bool SkinBuilt;
        public double ParallelHeight;
        public int ParallelSide;
        public int ParallelWebCount;
    }

    public class GenerateResult : FaceAnalysis
    {
        public int ShapesDrawn, ShapesMissed;
        public string MissedWhy;        // the first missed shape's reason, for the report
        public ComposeStats Stats;
        public int SketchEntities;
        public string SketchName;      // the 2D sketch's feature-tree name
        public SketchOutput Output;     // the drawn sketch's entities
        public bool HitLimit, Cancelled;
        public double Seconds, MapSeconds, WriteSeconds;   // timing: mapping vs entity writing
        public int SurfaceQueries;
        public BodyOutput Feature;
        public BodyStats Bodies;
        public List<BodyPlacement> Placements;
        public PullResult Pull;

        public override string ToString()
        {
            // A non-null Bodies switches the whole report to the body form, so the sketch fields
            // below go unused then.
            if (Bodies != null) return BodiesText();
            // With 12 shapes drawn, 48 entities, sketch 'Sketch3' and none missed, the first line
            // reads "12 shapes (48 entities) in 'Sketch3'"; the missed and limit clauses appear
            // only when they apply.
            string s = $"{ShapesDrawn} shapes ({SketchEntities} entities) in '{SketchName}'"
                + (ShapesMissed > 0 ? $", {ShapesMissed} missed the face" : "") + (HitLimit ? " — stopped at 'Max shapes' limit" : "")
                + $"\n{Seconds:0.0} s: mapping {MapSeconds:0.0} s ({SurfaceQueries:N0} surface queries), sketch {WriteSeconds:0.0} s"
                + (MapperInfo != null ? "\n" + MapperInfo : "");
            // Cancelling adds a warning line ahead of the report rather than replacing it.
            return Cancelled ? "Cancelled while writing — the sketch is incomplete.\n" + s : s;
        }

        string BodiesText()
        {
            // A null Feature or an empty feature name drops the name clause, and the Boolean
            // timing text appears only when BooleanSeconds is above zero.
            string s = $"{Bodies.Placed} {BodiesWord}"
                + (string.IsNullOrEmpty(Feature?.FeatureName) ? "" : " in '" + Feature.FeatureName + "'")
                + (ShapesMissed > 0 ? $", {ShapesMissed} missed the face" : "")
                + (Bodies.Disjoint > 0 ? $", {Bodies.Disjoint} did not touch the body" : "")
                + (Bodies.Failed > 0 ? $", ⚠ {Bodies.Failed} failed" : "")
                + (HitLimit ? " — stopped at 'Max shapes' limit" : "")
                + $"\n{Seconds:0.0} s: placing {MapSeconds:0.0} s ({SurfaceQueries:N0} surface queries), solids {WriteSeconds:0.0} s"
                + (Bodies.BooleanSeconds > 0 ? " (" + Bodies.TimingText() + ")" : "")
                + (MapperInfo != null ? "\n" + MapperInfo : "");
            return Cancelled ? "Cancelled — the feature has no bodies until the next update.\n" + s : s;
        }

        /// <summary>
        /// A field, not a constant, so callers may set another word before the report is built.
        /// </summary>
        public string BodiesWord = "bodies";  // the word for the bodies in the report
    }

    public class GenerateProgress
    {
        public string Phase;
        public int Done, Total;
    }
}
