/*
 * Appends timestamped lines with the level, tool name and optional exception text to one log file
 * in the local app folder, under a lock so that concurrent writers don't interleave. Before each
 * write, a file over 1 MB becomes the single older file and replaces any earlier one. IO and
 * access failures are swallowed so that logging never reaches the user.
 */
using System;
using System.IO;

namespace AdvancedSurfaceTools
{
    /// <summary>One append-only log of failures for the whole suite, rolled over to a single
    /// older file once it passes 1 MB.</summary>
    public static class Log
    {
        private const long MaxBytes = 1 << 20;   // roll over at 1 MB
        private static readonly object Gate = new object();

        public static string FilePath => System.IO.Path.Combine(AppPaths.Local, "log.txt");

        public static void Info(string tool, string message) => Write("INFO", tool, message, null);
        public static void Warn(string tool, string message, Exception ex = null) => Write("WARN", tool, message, ex);
        public static void Error(string tool, string message, Exception ex = null) => Write("ERROR", tool, message, ex);

        private static void Write(string level, string tool, string message, Exception ex)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(AppPaths.Local);
                    string file = FilePath;
                    var info = new FileInfo(file);
                    // The size is checked before writing, so the entry that pushes the file past 1
                    // MB is still appended and the rollover happens on the next write.
                    if (info.Exists && info.Length > MaxBytes)
                    {
                        string old = System.IO.Path.Combine(AppPaths.Local, "log.1.txt");
                        // File.Delete does nothing when the older file is missing, so the first
                        // rollover needs no check.
                        File.Delete(old);
                        File.Move(file, old);
                    }
                    string text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} [{tool}] {message}" +
                        (ex != null ? Environment.NewLine + "    " + ex.ToString().Replace(Environment.NewLine, Environment.NewLine + "    ") : "") +
                        Environment.NewLine;
                    File.AppendAllText(file, text);
                }
            }
            catch (IOException) { }            // the log failing must never be what the user sees
            catch (UnauthorizedAccessException) { }
        }
    }
}
