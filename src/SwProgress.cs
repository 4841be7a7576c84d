using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// One SolidWorks status-bar progress bar per operation (the user progress bar).
    ///
    /// Begin at Start, report per work item, End always. When the bar reports that the user cancelled,
    /// a cancellable operation's token is cancelled.
    /// </summary>
    internal sealed class SwProgress : IDisposable, IProgress<GenerateProgress>
    {
        /// <summary>Granularity of SolidWorks's integer bar.</summary>
        private const int Steps = 1000;
        /// <summary>UpdateProgress's answer when the user cancelled.</summary>
        private const int UserCancelled = 2;

        private readonly UserProgressBar _bar;
        private readonly string _title;
        private string _phase;
        private readonly string _hint;
        private readonly bool _cancellable;
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private readonly Stopwatch _since = Stopwatch.StartNew();

        /// <param name="cancellable">Offer "(Esc cancels)" and act on SolidWorks's own Cancel answer.</param>
        public SwProgress(SldWorks app, string title, bool cancellable = true)
        {
            _title = title;
            _hint = cancellable ? " (Esc cancels)" : "";
            _cancellable = cancellable;
            try
            {
                // A missing bar or a COM failure simply leaves _bar null; every report then
                // returns at once and the operation still runs.
                if (app.GetUserProgressBar(out _bar) && _bar != null)
                    _bar.Start(0, Steps, title + _hint);
                else
                    _bar = null;
            }
            catch (COMException)
            {
                _bar = null;
            }
        }

        /// <summary>Cancelled once the user cancels this operation's bar.</summary>
        public CancellationToken Token => _cancel.Token;

        /// <summary>Runs <paramref name="work"/> under a fresh bar and always ends it, cancel or not.</summary>
        public static T Run<T>(SldWorks app, string title, Func<SwProgress, T> work, bool cancellable = true)
        {
            using (var progress = new SwProgress(app, title, cancellable)) return work(progress);
        }

        /// <summary>Reports a phase's progress.</summary>
        /// <param name="done">Steps completed out of <paramref name="total"/>. total=0 reports no progress.</param>
        public void Report(string phase, int done, int total)
        {
            if (_bar == null) return;
            var newPhase = phase != _phase;
            // A new phase always updates at once; repeated reports within 100 ms of the last
            // update are dropped.
            if (!newPhase && _since.ElapsedMilliseconds < 100) return;  // bounded COM traffic
            _since.Restart();
            try
            {
                if (newPhase)
                {
                    _phase = phase;
                    _bar.UpdateTitle(_title + ": " + phase + _hint);
                }
                // The product is computed in long so done × 1000 cannot overflow int; the result
                // is capped at 1000, e.g. 3 of 8 gives 375.
                var fraction = total > 0 ? (int)Math.Min(Steps, (long)done * Steps / total) : 0;
                if (_bar.UpdateProgress(fraction) == UserCancelled
                    && _cancellable)
                    _cancel.Cancel();                     // the operation stops at its next progress step
            }
            catch (COMException) { }                      // a reporting failure must not fail the operation
        }

        /// <summary>Adapts this bar to the core's progress type, which does not reference SolidWorks.</summary>
        void IProgress<GenerateProgress>.Report(GenerateProgress p) => Report(p.Phase, p.Done, p.Total);

        public void Dispose()
        {
            // End runs even after a cancel or a COM failure, so the status bar is never left
            // running.
            try { _bar?.End(); }
            catch (COMException) { }
            _cancel.Dispose();
        }
    }
}
