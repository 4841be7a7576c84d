/*
 * Holds the outcome of one wrap attempt: the single-face and piece results, notes, timings and a
 * pass flag. It can also hold a nested build for each region. Taken marks which result the build
 * adopted. TookPieces uses it to decide between the single face and the pieces, and Faces counts
 * from that choice. When Regions is set, Faces instead sums the regions' own builds, which can
 * themselves contain regions. A non-null Error marks an attempt that could not be scored at all.
 */
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// One attempt at a wrap: what was built, what the four strategies thought of it, and how it tested.
    /// A failure here is information for the next attempt — the caller throws it away and tries again.
    /// </summary>
    public sealed class AfsBuild
    {
        public AfsRoute Route;
        /// <summary>Why that route — every way it was reached.</summary>
        public string RouteWhy = "";
        /// <summary>What happened — the fallbacks and their reasons. The status line says only the result;
        /// this is what says not to trust it.</summary>
        public List<string> Notes = new List<string>();
        /// <summary>The completed wrap, for any route.</summary>
        public AfsResult One;
        /// <summary>The same wrap in pieces — used whenever it is not one thin face.</summary>
        public AfsNetResult Pieces;
        /// <summary>Whether the finished surface — whether built or re-read from the finished part — was certified
        /// as an isometric wrap. In the report as well as the gates it decides: it overrides a strategy
        /// that passed a bad fit (off mode or the model wall) once the serial has been scored, so the
        /// figure can never read more favourably than what was written.</summary>
        public bool Passed;
        /// <summary>
        /// Elapsed time of this attempt, in seconds.
        /// </summary>
        public double Seconds;
        /// <summary>
        /// Free-form log lines gathered during the attempt, separate from the user-facing Notes.
        /// </summary>
        public List<string> Trace = new List<string>();
        /// <summary>Every timed block of the strategy that produced this build — a probe that ran
        /// without costing the report is still on the bill, and the bill is where it was hiding.</summary>
        public Dictionary<string, double> Times = new Dictionary<string, double>();

        /// <summary>The same wrap delivered the way an ordinary surface would be — only once both are tested.</summary>
        public AfsResult Usual;
        public AfsNetResult UsualPieces;
        /// <summary>The whole-model skeleton feeding a multi-face component, drawn before the build takes it.</summary>
        public IList<AfsConstraint> Constraints;

        /// <summary>Set by the builder: a strategy's multi-piece output is TRIED but never taken until
        /// it has been scored against the finished part against every single body, whatever
        /// it claimed about itself. The report is built from what the win rows say was built, not from
        /// what was attempted — these flags were recording tried-and-not-taken pieces as written.</summary>
        public bool RouteAllowsPieces = true;

        /// <summary>The pieces the build NAMED, or null when it has only the one thin face.</summary>
        internal object Taken;

        /// <summary>
        /// The pieces count as taken when no single face exists, or when Taken refers to this exact
        /// Pieces object. Casting to object forces a reference comparison. If both Pieces and One
        /// are null, Faces still reports 1.
        /// </summary>
        public bool TookPieces => Pieces != null && (One == null || Taken == (object)Pieces);

        /// <summary>How many faces the finished wrap is.</summary>
        public int Faces => Regions != null ? Regions.Sum(r => r.Build.Faces) : (TookPieces ? Pieces.Patches.Count : 1);

        /// <summary>The per-resolved-region attempts (region, its own build) — null unless this build is a
        /// set of region wraps rather than one wrap of the whole skeleton.</summary>
        public List<(AfsRegions.Region Region, AfsBuild Build)> Regions;

        /// <summary>Why this build could not be scored (a strategy that threw, its skeleton missing, a
        /// mesh that would not build) — so a failed attempt ranks BELOW a wrap that completed with
        /// surface errors, and is named in its own log line, rather than being summarised as either.</summary>
        public string Error;
    }
}
