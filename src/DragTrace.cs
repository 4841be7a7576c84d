/*
 * Time wraps an action in a Stopwatch and passes the elapsed time to Add, which updates that
 * area's sums. Report formats the sums, and Reset clears them between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Security;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Per area timing while <see cref="On"/> is set. For each area it sums the call count,
    /// the total time and the longest single call; <see cref="Report"/> lists the areas
    /// by total time, with mean and longest time per call.
    /// </summary>
    internal static class DragTrace
    {
        public static bool On;

        /// <summary>
        /// Each value is (call count, total ms, longest ms).
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, System.ValueTuple<int, double, double>> _sums
            = new System.Collections.Generic.Dictionary<string, System.ValueTuple<int, double, double>>();
        public static void Add(string what, double ms)
        {
            if (!On) return;
            // A missing key leaves a as (0, 0, 0), so the first call stores (1, ms, ms).
            _sums.TryGetValue(what, out var a);
            _sums[what] = (a.Item1 + 1, a.Item2 + ms, Math.Max(a.Item3, ms));
        }
        public static void Reset() => _sums.Clear();

        public static void Time(string what, Action action)
        {
            if (!On) { action(); return; }
            var w = Stopwatch.StartNew();
            // The time is recorded even when the action throws, and the exception still
            // propagates.
            try { action(); }
            finally { Add(what, w.Elapsed.TotalMilliseconds); }
        }
        /// <summary>
        /// For example, 4 calls totalling 50 ms with the longest at 20 give "name 4× 50 ms (mean
        /// 12.5, longest 20)". The count is never zero, because entries come only from Add.
        /// </summary>
        public static string Report()
            => string.Join(" · ", _sums.OrderByDescending(k => k.Value.Item2)
                .Select(k => string.Format("{0} {1}× {2:0} ms (mean {3:0.0}, longest {4:0})",
                    k.Key, k.Value.Item1, k.Value.Item2, k.Value.Item2 / k.Value.Item1, k.Value.Item3)));
    }
}
