/*
 * Builds the patterned bodies by running BuildOnce in a retry loop. A result that is not a solid,
 * or is a closed solid, may still be rebuilt with nudged cut lines or with edge cells joined by
 * booleans, and the rebuild is kept only if it does better. A result that fails to close walks a
 * fixed ladder of fallbacks, each switched on once through thread-static or GeoSettings flags,
 * until a build closes or no fallback is left. GeoResult is snapshotted by reflection before the
 * first attempt and reset between attempts, and a finally block clears every flag so the next call
 * starts clean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        private const int SewBlock = 1000;
        /// <summary>
        /// Reset before each attempt and read after it; when the rim-only strip was used and the
        /// attempt failed, _bandOff is set so later attempts make the strip from every cell.
        /// </summary>
        [System.ThreadStatic] private static bool _bandUsed, _bandOff;
        /// <summary>
        /// Fallback stage for flat-at-zero cuts: 0 is untouched, 1 puts walls on the cut, 2 ends
        /// the panels at the last whole cell; it never goes past 2.
        /// </summary>
        [System.ThreadStatic] private static int _flatStage;
        internal const int CustomLabel = 0x01000000;
        internal const int QuadLabel = 0x02000000;
        internal const int PieceLabel = 0x03000000;
        internal const int WallLabel = 0x05000000;
        internal const int CustomWallLabel = 0x06000000;
        internal const int StripLabel = 0x04000000;
        /// <summary>
        /// EdgeMinHeight is also the step for forced cut-line nudges: the first nudge round shifts
        /// by 0.05, the second by 0.10.
        /// </summary>
        private const double EdgeMinHeight = 0.05, EdgeBase = 0.00005;
        internal static System.Action<Body2> BeforeEdgeJoin;
        internal static bool PieceLog = false;
        [System.ThreadStatic] private static System.Action<string, int, int> _joinReport;
        [System.ThreadStatic] private static CancellationToken _joinCt;
        [System.ThreadStatic] private static System.Diagnostics.Stopwatch _joinClock;
        [System.ThreadStatic] private static double _joinBudget;
        private const int MaxModelPoints = 100000;
        internal static List<string> SolidFaults = new List<string>();
        internal static Dictionary<int, string> FacetNotes = new Dictionary<int, string>();
        internal static (Vec3 at, double r)? DumpNear = null;
        internal static System.Text.StringBuilder FacetDump = null;
        internal static int PatchCount = 0;
        internal static int SketchPlainFits;
        internal static double SketchWorstMicron;
        internal static int StopAt = 0;
        [System.ThreadStatic] private static bool _pushedOffEdge;
        [System.ThreadStatic] private static List<StripNet> StripRefused;
        [System.ThreadStatic] private static GeoLayout _lineEndsOf;
        [System.ThreadStatic] private static Dictionary<GeoFacet, HashSet<(long, long)>> _lineEnds;
        internal static bool StripSpikeOn = false;
        [System.ThreadStatic] private static bool _bentByField;
        private const int MaxCellsLeftOut = 24;
        internal static bool StripDump;
        internal static System.Text.StringBuilder EdgeMeasure;
        internal static bool JunctionsByBooleans = false;
        [System.ThreadStatic] private static EdgeSnap _measureSnap;
        [System.ThreadStatic] private static List<(Vec3 p, EdgeKind k)> _measureKinds;
        [System.ThreadStatic] private static System.Collections.Generic.IList<Face2> _measureFaces;
        /// <summary>
        /// When set, edge sewing is never turned off, either by the booleans comparison or by the
        /// fallback ladder.
        /// </summary>
        internal static bool EdgeSewNoFallback;
        [System.ThreadStatic] private static bool _edgeSewNow;
        /// <summary>
        /// Same pattern as the band flags: Used is reset each attempt, and Off stays set for the
        /// rest of the call once edge sewing has been dropped.
        /// </summary>
        [System.ThreadStatic] private static bool _edgeSewnUsed, _edgeSewnOff;
        [System.ThreadStatic] private static EdgeSew _edgeSew;
        internal static bool EdgeSpikeOn = false;
        /// <summary>
        /// Same pattern for the border strip made by imprinting.
        /// </summary>
        [System.ThreadStatic] private static bool _imprintUsed, _imprintOff;
        /// <summary>
        /// Copies the pattern options into a new PatternSettings, keeping only the modifiers that
        /// are SurfaceField, then lets ProjectionPlane.CopyTo add the projection-plane options.
        /// </summary>
        public static PatternSettings MapperSettings(GeoSettings s)
        {
            var o = new PatternSettings
            {
                Mode = s.Mode,
                Orientation = s.Orientation,
                Mirror = s.Mirror,
                EvenAround = s.EvenAround,
                KeepShapes = s.KeepShapes,
                Modifiers = s.Modifiers.OfType<SurfaceField>().Cast<Modifier>().ToList(),
            FollowEdges = s.FollowEdges
            };
            ProjectionPlane.CopyTo(s, o);
            return o;
        }
        public static List<Body2> Build(SldWorks app, IList<Face2> faces, GeoSettings s,
            GeoResult result, Action<string, int, int> report = null,
            CancellationToken ct = default, Action<List<Body2>> relief = null)
        {
            // Computed once, before any attempt, so setting SewOnEdgeFailed later in the loop does
            // not change sewP; the ladder rechecks the flag so that rung fires only once.
            bool sewP = s.CutAtEdge && GeoSettings.SewOnEdge && !GeoSettings.SewOnEdgeFailed;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var fields = typeof(GeoResult).GetFields(System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            // Every instance field, public or not, is saved before the first attempt; ResetHead
            // restores these values before each rebuild so counts from a failed attempt do not
            // carry into the next.
            var head = new ResultSnapshot { result = result, fields = fields };
            var saved = fields.ToDictionary(f => f, head.ValueOf);
            // List fields also keep their counts, which ResetHead trims them back to.
            var flags = fields.Where(head.IsList).ToDictionary(f => f, head.CountOf);
            string retryNote = null;
            try
            {
                for (int attempt = 0;; attempt++)
                {
                    // Only the Used flags are cleared here, so they describe just the latest
                    // build; the Off flags persist and keep a dropped method off.
                    _bandUsed = false; _imprintUsed = _edgeSewnUsed = false;
                    Exception held = null;
                    System.Collections.Generic.List<Body2> built = null;
                    System.Collections.Generic.List<Body2> heldSheets = null;
                    string note = null;
                    try
                    {
                        // Sheets are captured instead of being passed to relief at once, so relief
                        // runs a single time, for whichever build is finally kept.
                        built = BuildOnce(app, faces, s, result, report, ct, relief == null
                            ? (Action<System.Collections.Generic.List<Body2>>)null
                            : sheets => heldSheets = sheets);
                        if (s.Output != GeoOutput.Solid || result.SolidClosed)
                        {
                            var melted = new List<Vec2>();
                            // The bound is re-read each pass: with 10 s elapsed and a NudgeBudget
                            // of 60, two rounds may run; past 20 s only one. Nudging runs only on
                            // attempt 0, only when some cuts failed, and only within the budget.
                            for (int k = 1; k <= (clock.Elapsed.TotalSeconds < NudgeBudget / 3 ? 2 : 1) && attempt == 0
                                && result.FailedCutAt.Count > 0 && s.CutApplies && GeoLayout.LineShifts
                                && clock.Elapsed.TotalSeconds < NudgeBudget; k++)
                            {
                                // The current result, bodies and sheets are kept so a worse nudged
                                // build can be rolled back.
                                var headBefore = head.Snapshot();
                                var builtBefore = built;
                                var sheetsBefore = heldSheets;
                                int failedBefore = result.Failed;
                                // Centres accumulate, so the second round nudges the first round's
                                // failures as well as the new ones.
                                melted.AddRange(result.FailedCutAt);
                                head.Reset(saved, flags);
                                // ToList copies the centres, so a later AddRange does not change
                                // the nudge already handed out.
                                GeoLayout.ForcedNudges = new GeoLayout.Nudge { Centres = melted.ToList(), Shift = EdgeMinHeight * k };
                                System.Collections.Generic.List<Body2> done = null;
                                System.Collections.Generic.List<Body2> doneSheets = null;
                                var ok = false;
                                try
                                {
                                    done = BuildOnce(app, faces, s, result, report, ct, relief == null
                                ? (Action<System.Collections.Generic.List<Body2>>)null
                                : sheets => doneSheets = sheets);
                                    ok = s.Output != GeoOutput.Solid || result.SolidClosed;
                                }
                                catch (InvalidOperationException) { }
                                finally { GeoLayout.ForcedNudges = null; }
                                Log.Info("Geo", $"cut line nudged at {melted.Count} cell(s) by {EdgeMinHeight * k:0.00} mm: "
                                    + $"{(done == null ? "no build" : ok ? "closed" : "not closed (" + result.SolidNote + ")")}, {failedBefore} → {result.Failed} facet(s) refused, cut cells left out {result.CutCellsLeftOut}");
                                // The nudged build is kept only if it closes and strictly fewer
                                // facets are refused; otherwise the previous state is restored and
                                // nudging stops.
                                if (done != null && ok && result.Failed < failedBefore) { built = done; heldSheets = doneSheets; }
                                else { head.Restore(headBefore); built = builtBefore; heldSheets = sheetsBefore; break; }
                            }
                            // On attempt 0, a build that sewed edge cells but still lost cells is
                            // rebuilt with booleans, within CompareBudget, to see which loses
                            // fewer.
                            if (attempt == 0 && CompareWithBooleans && _edgeSewnUsed && !_edgeSewnOff && !EdgeSewNoFallback
                                && result.CutCellsLeftOut + result.EdgeCellsLost > 0 && clock.Elapsed.TotalSeconds < CompareBudget)
                            {
                                var headBefore = head.Snapshot();
                                var builtBefore = built;
                                var sheetsBefore = heldSheets;
                                int withSew = result.CutCellsLeftOut + result.EdgeCellsLost;
                                head.Reset(saved, flags);
                                // This stays set afterwards; the method returns right after this
                                // block and the finally clears it.
                                _edgeSewnOff = true;
                                System.Collections.Generic.List<Body2> done = null;
                                System.Collections.Generic.List<Body2> doneSheets = null;
                                var ok = false;
                                try
                                {
                                    done = BuildOnce(app, faces, s, result, report, ct, relief == null
                                        ? (Action<System.Collections.Generic.List<Body2>>)null
                                        : sheets => doneSheets = sheets);
                                    ok = s.Output != GeoOutput.Solid || result.SolidClosed;
                                }
                                catch (InvalidOperationException) { }
                                int withBoolean = result.CutCellsLeftOut + result.EdgeCellsLost;
                                FlushEdgeMeasure($"attempt {attempt}: Phase B left {withSew} cell(s) out; by booleans {(done != null && ok ? withBoolean + " left out" : "not closed")}");
                                // Booleans win only with a closed build and strictly fewer lost
                                // cells; a tie keeps the sewn build.
                                if (done != null && ok && withBoolean < withSew)
                                {
                                    built = done; heldSheets = doneSheets;
                                    retryNote = (retryNote != null ? retryNote + " · " : "")
                                        + $"the cells at the edge sewn in left {withSew} cell(s) out: joined by booleans ({withBoolean} left out)";
                                }
                                else { head.Restore(headBefore); built = builtBefore; heldSheets = sheetsBefore; }
                            }
                            // Relief gets the sheets of the build being returned, not of a
                            // discarded one.
                            if (heldSheets != null) relief(heldSheets);
                            // Retry notes are placed ahead of any edge note the build wrote
                            // itself.
                            if (retryNote != null)
                                result.EdgeNote = retryNote
                                    + (result.EdgeNote != null ? " · " + result.EdgeNote : "");
                            FlushEdgeMeasure($"attempt {attempt}: closed{(retryNote != null ? " (" + retryNote + ")" : "")}");
                            return built;
                        }
                        // A build that returned bodies but did not close the solid is treated as a
                        // failed attempt.
                        note = result.SolidNote ?? "not closed into the solid";
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (InvalidOperationException fail)
                    {
                        // Kept so it can be rethrown if the ladder runs out.
                        note = fail.Message;
                        held = fail;
                    }
                    FlushEdgeMeasure($"attempt {attempt}: did not close — {note}");
                    // The retry note lands in the head row, so it is capped.
                    const int capLen = 160;
                    // For example, a 200-character note becomes its first 160 characters plus an
                    // ellipsis.
                    if (note.Length > capLen) note = note.Substring(0, capLen) + "…";
                    // Ladder order: edge sewing, imprinting, rim-only band, flat-cut stages,
                    // sewing on smooth edges. Each rung sets its own flag, so it fires at most
                    // once, and the attempt limits bound the total number of rebuilds.
                    if (_edgeSewnUsed && !_edgeSewnOff && attempt < 4 && !EdgeSewNoFallback)
                    {
                        _edgeSewnOff = true;
                        retryNote = (retryNote != null ? retryNote + " · " : "")
                            + $"the cells at the edge sewn in did not close here ({note}): joined by booleans";
                    }
                    else
                    if (_imprintUsed && !_imprintOff && attempt < 3)
                    {
                        _imprintOff = true;
                        retryNote = (retryNote != null ? retryNote + " · " : "")
                            + $"the border strip by imprinting did not close here ({note}): made as before";
                    }
                    else
                    if (_bandUsed && !_bandOff && attempt < 3)
                    {
                        _bandOff = true;
                        retryNote = (retryNote != null ? retryNote + " · " : "")
                            + $"the border strip from the rim cells only did not work here ({note}): made from every cell";
                    }
                    else
                    if (s.FlatAtZeroWanted && s.CutApplies && GeoSettings.FlatCutBent && _flatStage < 2 && attempt < 5)
                    {
                        // The first use of this rung switches to walls on the cut; the second, on
                        // a later failed attempt, drops partial border cells.
                        _flatStage++;
                        if (_flatStage == 1)
                        {
                            GeoSettings.FlatWallsNow = true;
                            retryNote = (retryNote != null ? retryNote + " · " : "")
                                + $"the panels bent onto the faces at the cut did not close here ({note}): walls on the cut";
                        }
                        else
                        {
                            // The loop's settings are replaced, so every later attempt uses the
                            // whole-cell settings.
                            s = WholeCells(s);
                            retryNote = (retryNote != null ? retryNote + " · " : "")
                                + $"⚠ the cut panels did not close here ({note}): the panels end at the last whole cell, the faces' own surface to the margin";
                        }
                    }
                    else
                    if (sewP && !GeoSettings.SewOnEdgeFailed && attempt < 3)
                    {
                        // The failure is recorded on GeoSettings; the finally resets it.
                        GeoSettings.SewOnEdgeFailed = true;
                        retryNote = (retryNote != null ? retryNote + " · " : "")
                            + $"⚠ the cells could not be sewn on the smooth edges here ({note}): they end 0.1 mm inside them";
                    }
                    else
                    {
                        // With no fallback left, the original InvalidOperationException is
                        // rethrown with its stack trace kept.
                        if (held != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(held).Throw();
                        if (retryNote != null)
                            result.EdgeNote = retryNote
                                + (result.EdgeNote != null ? " · " + result.EdgeNote : "");
                        // Without an exception, the last bodies are returned even though the solid
                        // did not close, with the notes explaining what was tried.
                        if (heldSheets != null) relief(heldSheets);
                        return built;
                    }
                    // The result goes back to its pre-attempt state before the next rebuild.
                    head.Reset(saved, flags);
                }
            }
            finally
            {
                // Runs on return, on rethrow and on cancellation, so no fallback or nudge state
                // leaks into the next Build on this thread.
                GeoSettings.SewOnEdgeFailed = false;
                _bandOff = false;
                _bandUsed = false;
                _imprintOff = false;
                _imprintUsed = false;
                GeoLayout.ForcedNudges = null;
                GeoSettings.FlatWallsNow = false;
                _flatStage = 0;
                _edgeSewnOff = false;
                _edgeSewnUsed = false;
                _edgeSewNow = false;
                _edgeSew = null;
            }
        }
        /// <summary>
        /// Returns a settings clone with the border set to DropCells and no border fade, so panels
        /// stop at the last whole cell.
        /// </summary>
        private static GeoSettings WholeCells(GeoSettings s)
        {
            var o = s.Clone();
            o.AtBorder = GeoBorder.DropCells;
            o.BorderFade = 0;
            return o;
        }
    }
}
