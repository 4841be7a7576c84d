/*
 * Collects the tolerances, counts and fault locations from one cleaning run and turns them into a
 * one-line report. Summary starts from the entity count before and after, adds each fault count
 * only when it is above zero, and always states closed loops and open ends, even when there are
 * none.
 */
using System;
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Outcome of <see cref="CurveCleaner.Clean"/> — what came out plus a
    /// per-fault report.
    /// </summary>
    public sealed class CleanResult
    {
        public double Tolerance;
        public double FitTolerance;
        public double Size;
        public double MinDetail;
        public int CurvesAsArcs;
        public int SplinePointsBefore;
        public int SplinePointsAfter;
        /// <summary>Grouped entities in sketch order.</summary>
        public List<CleanEntity> Entities = new List<CleanEntity>();
        public string Timing = "";

        /// <summary>
        /// Entity count before cleaning; Summary sets it against Entities.Count.
        /// </summary>
        public int Before;
        public int ZeroLength;
        public int Duplicates;
        public int Overlaps;
        public int PointsMerged;
        public int GapsClosed;
        public int LinesJoined;
        public int ArcsJoined;
        public int SplinesJoined;
        public int ArcsRecognized;
        public int CirclesRecognized;
        public int SplinesMade;
        public int SplinesSimplified;
        public int AxesSnapped;
        public int RadiiRounded;
        public int ClosedLoops;
        public double MaxDeviation;

        /// <summary>
        /// Point lists whose Count stands in for a number in Summary, as DetailsRemoved has no
        /// separate counter.
        /// </summary>
        public List<Vec2> OpenEnds = new List<Vec2>();
        public List<Vec2> Touching = new List<Vec2>();
        public List<Vec2> DetailsRemoved = new List<Vec2>();
        public List<Vec2> Branches = new List<Vec2>();

        public string Summary()
        {
            var parts = new List<string>();
            // With Before 12 and nine grouped entities this reads "12 → 9 entities".
            parts.Add($"{Before} → {Entities.Count} entities");
            Add(ZeroLength,                "zero-length removed",   "zero-length removed");
            Add(Duplicates,                "duplicate removed",     "duplicates removed");
            Add(Overlaps,                  "overlap joined",        "overlaps joined");
            Add(PointsMerged,              "point merged",          "points merged");
            Add(GapsClosed,                "gap closed",            "gaps closed");
            Add(DetailsRemoved.Count,      "small detail removed",  "small details removed");
            Add(ArcsRecognized,            "arc recognised",        "arcs recognised");
            Add(CirclesRecognized,         "circle recognised",     "circles recognised");
            Add(SplinesMade,               "spline made",           "splines made");
            // Written without the zero check in Add, so a result with no loops still says "0
            // closed loops".
            parts.Add(ClosedLoops == 1 ? "1 closed loop" : ClosedLoops + " closed loops");
            parts.Add(OpenEnds.Count == 1 ? "1 open end" : OpenEnds.Count + " open ends");
            Add(Touching.Count,            "end on another entity", "ends on other entities");
            return string.Join(", ", parts);

            // Local function that appends to the enclosing parts list; the word forms are passed
            // in because plurals are irregular, such as "end on another entity".
            void Add(int n, string one, string many)
            {
                // With n = 3 and the gap wording this adds "3 gaps closed"; zero or negative
                // counts add nothing.
                if (n > 0) parts.Add(n == 1 ? $"1 {one}" : $"{n} {many}");
            }
        }
    }
}
