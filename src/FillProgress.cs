using System;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Cancellation token and message sink shared by one fill run and the runs derived from it.
    /// </summary>
    public sealed class FillProgress
    {
        /// <summary>
        /// May be null; callers that report must check before invoking.
        /// </summary>
        public Action<string> Report;
        // Volatile: flipped by the UI thread, polled by the solver at driver
        // boundaries. A plain write is visible across threads on x86/x64; the
        // attribute just makes that explicit.
        public volatile bool Cancelled;
        // Supersession is hierarchical: cancelling a parent stops every
        // progress that was derived from it.
        public FillProgress Parent;
        /// <summary>
        /// Walks the parent chain, so a cancel on any ancestor stops this run too; an unlinked
        /// progress answers only to its own flag.
        /// </summary>
        public bool Stopped
        {
            get { for (var p = this; p != null; p = p.Parent) if (p.Cancelled) return true; return false; }
        }
        // Identity of the thread that created this progress.
        public int Owner = Environment.CurrentManagedThreadId;
    }
}
