/*
 * Check reads the switch file into On. Mark then appends timestamped lines to crash-trail.log in
 * Local and swallows every error, so tracing never disturbs its caller.
 */
using System;
using System.IO;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A trace of the add-in, written while SolidWorks can still write - i.e. before it
    /// dies. Every line is flushed as it is written, so the trace reaches disk as the
    /// add-in runs. Off by default - no file, no cost; create
    /// %LOCALAPPDATA%\AdvancedSurfaceTools\crash-trail.on to switch on.
    /// </summary>
    internal static class CrashTrail
    {
        public static bool On { get; private set; }
        /// <summary>
        /// Mark logs nothing until this runs, since On starts false. Calling it again re-reads the
        /// switch.
        /// </summary>
        public static void Check()
        {
            try
            {
                On = File.Exists(Path.Combine(AppPaths.Local, "crash-trail.on"));
            }
            catch (Exception) { On = false; }
        }

        static System.IO.StreamWriter _writer;

        public static void Mark(string text)
        {
            if (!On) return;
            try
            {
                // The writer is opened lazily in append mode and kept open. If opening fails,
                // _writer stays null and the next Mark retries.
                if (_writer == null)
                    _writer = new StreamWriter(Path.Combine(AppPaths.Local, "crash-trail.log"), true)
                        { AutoFlush = true };
                _writer.WriteLine(string.Format("{0:HH:mm:ss.fff} {1}", DateTime.Now, text));
            }
            catch (Exception) { }
        }
    }
}
