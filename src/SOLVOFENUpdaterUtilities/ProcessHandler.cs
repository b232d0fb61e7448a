using System.Diagnostics;

namespace SOLVOFENUpdaterUtilities
{
    public class ProcessHandler
    {
        /// <summary>
        /// Runs the file elevated, waits for it and returns its exit code. A refused elevation
        /// throws a Win32Exception with ERROR_CANCELLED (1223).
        /// </summary>
        public int OpenProcess(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { Verb = "runas", UseShellExecute = true };
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
