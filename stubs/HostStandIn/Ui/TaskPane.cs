/* Stand-in for the host's task pane view, written from the add-in's callers, not the host's code:
   a form that takes in the add-in's control by its window handle. */
using System;
using System.Drawing;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace HostStandIn
{
    public class TaskPane : Form, TaskpaneView
    {
        readonly App _app;
        /// <summary>The add-in's control shown in the pane, or null.</summary>
        public Control Hosted { get; private set; }
        public bool Showing { get; private set; }

        internal TaskPane(App app, string toolTip)
        {
            _app = app;
            Text = toolTip;
            Size = new Size(420, 640);
            FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        }

        public bool DisplayWindowFromHandlex64(long Handle)
        {
            Hosted = Control.FromHandle(new IntPtr(Handle));
            if (Hosted == null) return false;
            Hosted.Dock = DockStyle.Fill;
            Controls.Add(Hosted);
            return true;
        }

        public bool ShowView()
        {
            Showing = true;
            if (_app.ShowWindows) Show();
            return true;
        }

        public bool DeleteView()
        {
            _app.TaskPanes.Remove(this);
            if (Hosted != null) Controls.Remove(Hosted);
            Hosted = null;
            Showing = false;
            Dispose();
            return true;
        }
    }
}
