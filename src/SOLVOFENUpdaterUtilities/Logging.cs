/*
 * Turns each message into one timestamped line tagged with its level and appends it to
 * Updater.log, creating the folder first. A static lock makes writers in this process take turns,
 * so lines from different threads don't interleave. I/O and access errors are swallowed, so those
 * failures never reach the caller.
 */
using System;
using System.Globalization;
using System.IO;

namespace SOLVOFENUpdaterUtilities
{
    /// <summary>
    /// Appends the updater's trace to Updater.log in the updater's folder.
    /// </summary>
    public static class Logging
    {
        /// <summary>
        /// Every Write call in this process shares this lock. It does nothing about writers in
        /// other processes.
        /// </summary>
        private static readonly object FileLock = new object();

        public static void Info(string message)
        {
            Write("Info", message);
        }

        public static void Warning(string message)
        {
            Write("Warning", message);
        }

        public static void Error(string message)
        {
            Write("Error", message);
        }

        public static void Exception(Exception exception)
        {
            Write("Exception", exception.ToString());
        }

        private static void Write(string level, string message)
        {
            // Local time is formatted with the invariant culture, then the level and message, for
            // example "<timestamp> Warning: Restart utility not found: ...". The line ends in a
            // newline, so each call adds exactly one line.
            var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1}: {2}{3}",
                DateTime.Now, level, message, Environment.NewLine);
            lock (FileLock)
            {
                try
                {
                    Directory.CreateDirectory(UpdaterHelpers.UpdaterFolder);
                    File.AppendAllText(Path.Combine(UpdaterHelpers.UpdaterFolder, "Updater.log"), line);
                }
                catch (IOException)
                {
                    // a log that cannot be written must not stop the update
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
