/*
 * Holds, as plain fields with no behaviour, what was found about the face a pattern is placed on:
 * how it is mapped, its parameter extent and outline, its area, the mapper, and the relief, web
 * and skin bodies with their counts and flags.
 */
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    /// <summary>What was found out about the face a pattern is placed on.</summary>
    public class FaceAnalysis
    {
        public MappingMode Mode;
        public Vec2 ExtentMin;
        public Vec2 ExtentMax;
        public FaceOutline Outline;
        public string Label;
        public string MapperInfo;
        public double AreaMm2;
        public SurfaceMapper Mapper;
        public List<Body2> ReliefTools;
        public List<Body2> ParallelWebs;
        public List<Body2> SkinSheets;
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
}
