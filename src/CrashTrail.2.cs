using System;
using System.IO;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A marker file switches the diagnostic trail on. When the host itself dies, the last
    /// line is the last thing the command did.
    /// </summary>
    internal static class CrashTrail
    {
        private static StreamWriter _writer;

        public static bool On { get; private set; }

        /// <summary>
        /// Samples the marker file once.
        /// </summary>
        public static void Check()
        {
            // Any error reading the marker counts as off; a marker added later is only seen after
            // the next Check.
            try { On = File.Exists(Path.Combine(AppPaths.Local, "crash-trail.on")); }
            catch (Exception) { On = false; }
        }

        public static void Mark(string text)
        {
            if (!On) return;
            try
            {
                // The writer is opened once in append mode and never closed; AutoFlush keeps each
                // line on disk if the host dies.
                if (_writer == null)
                    _writer = new StreamWriter(Path.Combine(AppPaths.Local, "crash-trail.log"), true) { AutoFlush = true };
                _writer.WriteLine("{0:HH:mm:ss.fff} {1}", DateTime.Now, text);
            }
            catch (Exception) { }
        }
    }
}
