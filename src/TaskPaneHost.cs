using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    /// <summary>Hosts a WinForms control in SW's own Task Pane, sized to the view window SW places it in.</summary>
    internal sealed class TaskPaneHost : IDisposable
    {
        private TaskpaneView _view;
        private readonly Control _control;
        /// <summary>
        /// The delegate is held in a field so the garbage collector cannot collect it while native
        /// code still calls the hook.
        /// </summary>
        private readonly HookProc _hookProc;
        private IntPtr _hook;

        internal static int HookCalls, KeysSeen, KeysTaken;   // key routing counters
        private System.Windows.Forms.Timer _fit;

        public TaskPaneHost(SldWorks app, Control control, string tooltip, string[] icons)
        {
            UiGuard.Install();
            _control = control;
            // the control is created on this thread before SW embeds its window
            _control.CreateControl();
            _view = app.CreateTaskpaneView3(icons, tooltip);
            if (_view == null)
                throw new InvalidOperationException("SOLIDWORKS did not create the Task Pane view.");
            _view.DisplayWindowFromHandlex64(_control.Handle.ToInt64());
            _view.ShowView();
            FitToPane();
            // SW sizes its view window shortly after DisplayWindow returns: fit once more a moment later
            _fit = new System.Windows.Forms.Timer { Interval = 250 };
            _fit.Tick += (_, __) => { _fit.Stop(); FitToPane(); };
            _fit.Start();

            // Keyboard routing: a WH_GETMESSAGE hook on this thread sees every key retrieved from the queue.
            // Keys for our controls are handed to them and removed, so SW's window gets nothing.
            _hookProc = KeyHook;
            // A thread-local hook with no module handle sees only messages pulled from this
            // thread's queue.
            _hook = SetWindowsHookEx(WH_GETMESSAGE, _hookProc, IntPtr.Zero, GetCurrentThreadId());
        }

        internal static string HookInfo => $"hook calls {HookCalls}, keys seen {KeysSeen}, taken {KeysTaken}";

        private const int WH_GETMESSAGE = 3;
        private const int PM_REMOVE = 1;
        private const int WM_KEYFIRST = 0x100, WM_KEYLAST = 0x109;
        private const int WM_NULL = 0x0;

        private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")] static extern IntPtr SetWindowsHookEx(int idHook, HookProc fn, IntPtr hMod, int threadId);
        [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool TranslateMessage(ref Msg msg);
        [DllImport("user32.dll")] static extern IntPtr DispatchMessage(ref Msg msg);
        [DllImport("user32.dll")] static extern bool IsChild(IntPtr parent, IntPtr child);
        [DllImport("kernel32.dll")] static extern int GetCurrentThreadId();
        [DllImport("user32.dll")] static extern IntPtr GetParent(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hWnd, out Rect rect);

        [StructLayout(LayoutKind.Sequential)]
        private struct Msg
        {
            public IntPtr hwnd;
            public int message;
            public IntPtr wParam;
            public IntPtr lParam;
            public int time;
            public int x;
            public int y;
        }

        private IntPtr KeyHook(int code, IntPtr wParam, IntPtr lParam)
        {
            // A key for one of our controls is offered to it first; if it does not process it, the hook
            // translates and dispatches it itself. Either way the retrieved message is turned into WM_NULL.
            try
            {
                HookCalls++;
                // Only messages that are actually being removed are handled; a peek without
                // removal would otherwise be dispatched twice.
                if (code >= 0 && (int)wParam == PM_REMOVE)
                {
                    var msg = (Msg)Marshal.PtrToStructure(lParam, typeof(Msg));
                    if (msg.message >= WM_KEYFIRST && msg.message <= WM_KEYLAST) KeysSeen++;
                    if (msg.message >= WM_KEYFIRST && msg.message <= WM_KEYLAST && Ours(msg.hwnd))
                    {
                        KeysTaken++;
                        var m = System.Windows.Forms.Message.Create(msg.hwnd, msg.message, msg.wParam, msg.lParam);
                        var child = Control.FromChildHandle(msg.hwnd);
                        // Tab is not pre-processed: it is translated and dispatched like any unhandled key
                        bool isTab = (msg.message == 0x100 || msg.message == 0x101 || msg.message == 0x102)
                                     && (int)msg.wParam == (int)Keys.Tab;
                        bool wants = child != null && !isTab && child.PreProcessControlMessage(ref m) == System.Windows.Forms.PreProcessControlState.MessageProcessed;
                        if (!wants)
                        {
                            TranslateMessage(ref msg);
                            DispatchMessage(ref msg);
                        }
                        // The message is overwritten in place rather than swallowed, because a
                        // WH_GETMESSAGE hook cannot cancel retrieval; WM_NULL does nothing
                        // wherever it arrives.
                        msg.message = WM_NULL;                  // neither SW nor anyone else sees the key
                        Marshal.StructureToPtr(msg, lParam, false);
                    }
                }
            }
            catch (Exception ex) { Log.Warn("Task Pane", "key handling failed", ex); }
            // The chain is always continued, even after a failure, so other hooks on this thread
            // keep working.
            return CallNextHookEx(_hook, code, wParam, lParam);
        }

        private bool Ours(IntPtr hwnd)
        {
            if (_control.IsDisposed || !_control.IsHandleCreated || hwnd == IntPtr.Zero) return false;
            return hwnd == _control.Handle || IsChild(_control.Handle, hwnd);
        }

        private void FitToPane()
        {
            // the control fills its parent — the view window SW embedded it in
            var parent = GetParent(_control.Handle);
            Rect r;
            if (parent == IntPtr.Zero || !GetClientRect(parent, out r)) return;
            // Tiny sizes reported while the view window is still being laid out are ignored, so
            // the control is not shrunk to nothing.
            if (r.Right - r.Left > 10 && r.Bottom - r.Top > 10)
                _control.SetBounds(0, 0, r.Right - r.Left, r.Bottom - r.Top);
            _control.Refresh();
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Rect { public int Left, Top, Right, Bottom; }

        public void Dispose()
        {
            _fit?.Dispose();
            // The hook is removed before the control is disposed, so no key can reach Ours while
            // the control is half torn down.
            if (_hook != IntPtr.Zero) { UnhookWindowsHookEx(_hook); _hook = IntPtr.Zero; }
            try { _view?.DeleteView(); } catch (COMException) { }
            PmpBuilder.ReleaseCom(_view);
            _view = null;
            _control.Dispose();
        }
    }
}
