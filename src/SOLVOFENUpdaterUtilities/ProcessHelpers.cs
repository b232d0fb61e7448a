/*
 * Reports whether any process with the given name is running on this machine; the name is passed
 * without its extension.
 */
using System.Diagnostics;

namespace SOLVOFENUpdaterUtilities
{
    public static class ProcessHelpers
    {
        public static bool IsRunning(string processName)
        {
            return Process.GetProcessesByName(processName).Length > 0;
        }
    }
}
