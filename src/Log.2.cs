using System;
using System.IO;

namespace AdvancedSurfaceTools
{
    /// <summary>Writes errors somewhere a user can find them.</summary>
    public static class Log
    {
        private static readonly object Gate = new object();

        /// <summary>Where the file is. The path that goes to a bug report.</summary>
        public static string FilePath => Path.Combine(AppPaths.Local, "log.txt");

        /// <summary>An ordinary note of what a tool did.</summary>
        public static void Info(string tool, string message) => Write("INFO", tool, message, null);

        /// <summary>Something that did not stop the tool, but that means it worked less well or not at all.</summary>
        public static void Warn(string tool, string message, Exception ex = null) => Write("WARN", tool, message, ex);

        /// <summary>A tool ended on an error it is reporting. The details behind the box saying so.</summary>
        public static void Error(string tool, string message, Exception ex = null) => Write("ERROR", tool, message, ex);

        // ---- one file, one size ----------------------------------------------

        /// <summary>small enough to paste into a bug report whole, big enough to be worth keeping through a long model</summary>
        private const long MaxBytes = 1048576;

        /// <summary>
        /// Every failure stays inside this method: the lock covers rotation and append together, so
        /// two threads cannot rotate at once.
        /// </summary>
        private static void Write(string level, string tool, string message, Exception ex)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(AppPaths.Local);
                    var path = FilePath;

                    // The previous log is kept as it was and the new one begins.
                    var info = new FileInfo(path);
                    // Rotation happens only once the file is over MaxBytes, so one entry can take
                    // it slightly past 1 MiB.
                    if (info.Exists && info.Length > MaxBytes)
                    {
                        var old = Path.Combine(AppPaths.Local, "log.1.txt");
                        // File.Delete does nothing if log.1.txt is missing; removing it first lets
                        // Move succeed, since Move will not overwrite.
                        File.Delete(old);
                        File.Move(path, old);
                    }

                    // Local time, unlike the licence clock. Each line of the exception is indented
                    // four spaces under the entry.
                    File.AppendAllText(path,
                        string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} [{2}] {3}", DateTime.Now, level, tool, message)
                        + (ex == null ? "" : Environment.NewLine + "    " + ex.ToString().Replace(Environment.NewLine, Environment.NewLine + "    "))
                        + Environment.NewLine);
                }
            }
            catch (IOException) { /* logging never stops a tool */ }
            catch (UnauthorizedAccessException) { }
        }
    }
}
