/*
 * The records of a pull check. A PullShape is one shape or body as the check sees it (its outline
 * and normals on the faces, in metres), a PullVerdict what Demould.Judge found for it, and a
 * PullResult the report Demould.Summarise makes of a whole run: the counts, one PullReportRow per
 * kind of failure with the spots to mark, and the outlines of what was left out.
 */
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    public sealed class PullShape
    {
        /// <summary>Points around the shape on the faces.</summary>
        public Vec3[] Outline;
        /// <summary>The faces' normals at those points.</summary>
        public Vec3[] Normals;
        public Vec3 Middle;
        public Vec3 MiddleNormal;
        public Vec3 MiddleX;
        /// <summary>How far it rises (emboss) or sinks (deboss), in metres.</summary>
        public double Depth;
        public bool Emboss;
        /// <summary>A placed body, whose walls and top are its own: the faces' slope under it does not count.</summary>
        public bool IsBody;
    }

    public sealed class PullVerdict
    {
        public PullFail Fail;
        public string Detail;
        /// <summary>The pull it leaves along, or the nearest one where it cannot.</summary>
        public Vec3 Pull;
        /// <summary>The pull's label (ReliefPull: direction and side), -1 where its faces look along none.</summary>
        public int Direction = -1;
        /// <summary>Angle of the faces at its middle to the pull: 90 facing straight along it.</summary>
        public double FaceAngleDeg;
        /// <summary>For TooSmall: the largest draft at which it still keeps a top.</summary>
        public double FitsDraftDeg;
        public bool BuiltAnyway;
        public bool Ok => Fail == PullFail.None;
    }

    public sealed class PullReportRow
    {
        public int Count;
        public string Text;
        public string Suggestion;
        /// <summary>Where the shapes of this row are.</summary>
        public List<Vec3> At = new List<Vec3>();
    }

    public sealed class PullResult
    {
        /// <summary>"body" or "shape".</summary>
        public string Noun;
        public int Built;
        public int LeftOut;
        public int BuiltAnyway;
        /// <summary>How many went along each pull, e.g. (3, "along Top Plane").</summary>
        public List<(int Count, string Along)> Along = new List<(int Count, string Along)>();
        public List<PullReportRow> Rows = new List<PullReportRow>();
        /// <summary>Where the shapes that cannot leave the mould are.</summary>
        public List<Vec3> MarksAt = new List<Vec3>();
        /// <summary>The outlines of what was left out, for the sketch.</summary>
        public List<Vec3[]> Outlines = new List<Vec3[]>();
        /// <summary>Shapes trimmed at the parting line and built in parts.</summary>
        public int Trimmed;
        /// <summary>Outlines of what was left out that the faces were split along; -1 when the split failed.</summary>
        public int SplitLines;
        public string Note;
    }
}
