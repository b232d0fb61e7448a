using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace SOLVOFENUpdaterUtilities
{
    public static class UpdaterHelpers
    {
        /// <summary>
        /// ObsaDex\Updater under CommonApplicationData: the settings file, the log and the Installers folder.
        /// </summary>
        public static string UpdaterFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObsaDex", "Updater"); }
        }

        /// <summary>
        /// Starts the product's restart utility, which sits beside the updater, after an install
        /// that asks for a restart.
        /// </summary>
        public static void LaunchUpdaterRestartUtility()
        {
            var utility = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SOLVOFENRestartUtility.exe");
            if (!File.Exists(utility))
            {
                Logging.Warning(string.Format(CultureInfo.InvariantCulture, "Restart utility not found: {0}", utility));
                return;
            }

            Process.Start(utility);
        }
    }
}
