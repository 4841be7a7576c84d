using System.Collections.Generic;
using System.Diagnostics;

namespace AdvancedSurfaceTools
{
    // Where the time goes when a page opens. Each page records how long each
    // phase of opening it took; the summary is kept in Last and, for anything
    // over a second and a half, written to the log.
    internal static class OpenTiming
    {
        static Stopwatch _clock;
        static readonly List<string> _marks = new List<string>();
        static string _tool;
        static double _last;

        internal static string Last;           // "<tool>: <total> ms — <phase> <ms>, ..."
        internal static double LastPaintMs;    // painting the panel
        internal static int Paints;            // how many times it was painted

        /// <summary>
        /// Restarts the clock and phase list, and resets the paint count for the new page.
        /// </summary>
        public static void Start(string tool)
        {
            _tool = tool;
            _clock = Stopwatch.StartNew();
            _last = 0;
            _marks.Clear();
            Paints = 0;
        }

        // A phase of opening the page, and how long it took.
        public static void Mark(string phase)
        {
            if (_clock == null) return;
            double now = _clock.Elapsed.TotalMilliseconds;
            // Each mark holds the time since the previous mark, not since Start; marks at 120 and
            // 300 ms read "a 120, b 180".
            _marks.Add(phase + " " + (now - _last).ToString("0"));
            _last = now;
        }

        // The page is built.
        public static void Finish()
        {
            if (_clock == null) return;
            Mark("rest");
            double total = _clock.Elapsed.TotalMilliseconds;
            // Clearing the clock makes a second Finish, or a Mark after it, a no-op until the next
            // Start.
            _clock = null;
            Last = _tool + ": " + total.ToString("0") + " ms — " + string.Join(", ", _marks);
            if (total > 1500)
                Log.Info(_tool, "opening the page took " + Last);
        }

        public static void Paint(double ms)
        {
            LastPaintMs = ms;
            Paints++;
        }
    }
}
