/*
 * Removes the updater's scheduled task by running schtasks with no window, waiting for it to exit
 * and logging its exit code. A non-zero exit code is only logged, not thrown.
 */
using System.Diagnostics;
using System.Globalization;

namespace SOLVOFENUpdaterUtilities
{
    public static class ScheduledTasks
    {
        /// <summary>
        /// This is the same text as the updater's event source and its product name in the settings
        /// file.
        /// </summary>
        private const string TaskName = "ObsaDex Updater";

        /// <summary>
        /// Deletes the updater's task through the Task Scheduler's command line.
        /// </summary>
        public static void DeleteScheduledTaskForUpdater()
        {
            // /F deletes without asking for confirmation, and the quotes keep the name's space
            // inside one argument.
            var info = new ProcessStartInfo("schtasks", string.Format(CultureInfo.InvariantCulture, "/Delete /TN \"{0}\" /F", TaskName))
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                Logging.Info(string.Format(CultureInfo.InvariantCulture, "schtasks /Delete exited with {0}", process.ExitCode));
            }
        }
    }
}
