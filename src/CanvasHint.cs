/*
 * The context hint a canvas works out while it paints: Note passes it on through Changed only when
 * it differs from the last one, after the paint has finished.
 */
using System;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    public sealed class CanvasHint
    {
        string _last;

        public event Action<string> Changed;

        public void Note(Control owner, string hint)
        {
            if (hint == _last) return;
            _last = hint;
            if (owner != null && owner.IsHandleCreated) owner.BeginInvoke((Action)(() => Changed?.Invoke(hint)));
            else Changed?.Invoke(hint);
        }
    }
}
