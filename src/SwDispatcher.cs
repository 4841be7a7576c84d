using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Marshals work onto the thread that owns the SolidWorks session object, through a control's
    /// message loop. A task completes when the loop runs its work.
    /// </summary>
    public sealed class SwDispatcher : IDisposable
    {
        private readonly SldWorks _app;
        private readonly System.Windows.Forms.Control _control;
        private bool _disposed;
        private readonly object _lock = new object();
        // queued-but-unrun work: dispose fails these tasks so no awaiter waits forever
        private readonly HashSet<Action> _pending = new HashSet<Action>();

        public SwDispatcher(SldWorks app)
        {
            _app = app;
            // its handle is the loop that later work lands on
            _control = new System.Windows.Forms.Control();
            _control.CreateControl();
            // Reading Handle forces the window to be created now, on the constructing thread, so
            // BeginInvoke has a loop to post to.
            _ = _control.Handle;
        }

        /// <summary>Run <paramref name="work"/> on the session thread and return its result.</summary>
        public Task<T> Run<T>(Func<SldWorks, T> work)
        {
            // Continuations run asynchronously, so an awaiter never resumes inline inside the UI
            // loop's callback or while the lock is held.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

            Action abort = () => tcs.TrySetException(new InvalidOperationException("The SWPlugins add-in was unloaded."));

            lock (_lock)
            {
                if (_disposed) { abort(); return tcs.Task; }
                // Registered under the lock, so Dispose either sees this abort or Run already saw
                // _disposed; no task can slip through unfailed.
                _pending.Add(abort);
            }
            _control.BeginInvoke((Delegate)(Action)(() =>
            {
                // Once the work starts it is no longer abortable; its own result or exception
                // settles the task.
                lock (_lock) _pending.Remove(abort);
                try { tcs.TrySetResult(work(_app)); }
                catch (OperationCanceledException) { tcs.TrySetCanceled(); }
                catch (Exception ex) { tcs.TrySetException(ex); }
            }));
            return tcs.Task;
        }

        public void Dispose()
        {
            List<Action> pending;
            lock (_lock) { _disposed = true; pending = new List<Action>(_pending); _pending.Clear(); }
            // fail what will now never run, so the awaited tasks fault instead of hanging
            foreach (var a in pending) a();
            _control.Dispose();
        }
    }
}
