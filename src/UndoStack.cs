/*
 * The undo history of a page's settings, kept as XML snapshots. Reset starts a history at the
 * current state. Push records a new state when it differs from the current one and drops the redo
 * steps. Undo and Redo step through it and hand back the state to restore, or null at either end.
 */
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    public sealed class UndoStack
    {
        readonly Stack<string> _back = new Stack<string>();
        readonly Stack<string> _ahead = new Stack<string>();
        string _current;

        public void Reset(string state)
        {
            _back.Clear();
            _ahead.Clear();
            _current = state;
        }

        public void Push(string state)
        {
            if (state == null || state == _current) return;
            if (_current != null) _back.Push(_current);
            _ahead.Clear();
            _current = state;
        }

        public string Undo()
        {
            if (_back.Count == 0) return null;
            _ahead.Push(_current);
            return _current = _back.Pop();
        }

        public string Redo()
        {
            if (_ahead.Count == 0) return null;
            _back.Push(_current);
            return _current = _ahead.Pop();
        }
    }
}
