using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A drawing read from a .dxf: its units' scale in millimetres, its entities, its layers
    /// and what could not be read.
    /// </summary>
    public sealed class DxfDrawing
    {
        /// <summary>
        /// Multiplies file units into millimetres; 25.4 for inches.
        /// </summary>
        public double UnitToMm = 1.0;
        public string Units = "mm";
        public string FileUnits;                  // the units record as the file wrote it
        public bool UnitsAssumed;                 // a file with no units record at all
        public int FileEntities;                  // what the file held before anything was taken out of it
        public List<CleanEntity> Entities = new List<CleanEntity>();
        /// <summary>
        /// Entity kinds that could not be read, each with how many were passed over.
        /// </summary>
        public Dictionary<string, int> Skipped = new Dictionary<string, int>();
        public bool ThroughSolidWorks;
        public List<string> Layers = new List<string>();
    }
}
