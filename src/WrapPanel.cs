/*
 * Builds the Surface Wrap panel from a toolbar with two fit buttons, a filling canvas, a status
 * chip line and a header that carries usage help. "Fit source" only raises the FitSource event for
 * the owner to handle, while "Fit view" calls the canvas directly. SetStatus updates the status
 * text and refreshes the header's mode from the canvas settings.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    /// The Surface Wrap side: the canvas with the source on its faces, the
    /// fit buttons, and the status line.
    internal sealed class WrapPanel : UserControl
    {
        public readonly WrapCanvas Canvas;
        readonly StatusChips _status;
        readonly PanelHeader _header;

        /// <summary>
        /// Raised by the "Fit source" button, and the panel does no fitting itself, so a click does
        /// nothing when no handler is attached.
        /// </summary>
        public event Action FitSource;

        public WrapPanel(WrapSettings settings)
        {
            Size = new Size(420, 520);
            BackColor = SystemColors.Window;

            var bar = PanelChrome.Bar();
            var fitSource = new ToolStripButton("Fit source")
            {
                ToolTipText = "Scale and centre the source so it fits the target outline (undo reverts it)",
            };
            fitSource.Click += (_, __) => FitSource?.Invoke();
            var fitView = new ToolStripButton("Fit view")
            {
                ToolTipText = "Zoom the canvas to the faces (double-click in the canvas does the same)",
            };
            PanelChrome.With(fitSource, PanelGlyph.Fit, bar);
            PanelChrome.With(fitView, PanelGlyph.FitView, bar);

            Canvas = new GuardedWrapCanvas { Dock = DockStyle.Fill, Settings = settings };
            fitView.Click += (_, __) => Canvas.FitView();
            bar.Items.Add(fitSource);
            bar.Items.Add(fitView);

            _status = new StatusChips();
            _header = new PanelHeader(4, "Surface Wrap", "surface-wrap", string.Join(Environment.NewLine, new[]
            {
                "Drag: move the source",
                "Right or middle drag: pan",
                "Wheel: zoom · Ctrl + wheel: turn · Shift + wheel: scale",
                "Double-click: fit the view",
            }));
            // The filling canvas goes in first, the header last so it docks at
            // the top.
            Controls.Add(Canvas);
            Controls.Add(PanelChrome.Rule(DockStyle.Bottom));
            Controls.Add(_status);
            Controls.Add(bar);
            Controls.Add(_header);
        }

        public void SetStatus(string text)
        {
            // A null is stored as an empty string.
            _status.Text = text ?? "";
            // The header mode is refreshed on every status change and is left unchanged while the
            // canvas has no settings.
            if (Canvas.Settings != null) _header.Mode = EnumText.Of(Canvas.Settings.Mode);
        }

        private sealed class GuardedWrapCanvas : WrapCanvas
        {
            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                // Any exception thrown while handling a message is logged and not rethrown, so a
                // canvas error does not escape the message loop.
                try { base.WndProc(ref m); }
                catch (Exception ex) { Log.Error("Surface Wrap", "canvas", ex); }
            }
        }
    }
}
