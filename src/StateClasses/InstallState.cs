/*
 * Runs the install step of the update: once the product has stopped, or the user agrees through
 * the notification-area flyout, it silently launches the downloaded installer and records the
 * result as a settings stage. DoWork decides whether to install. Install picks the command from
 * the file extension and maps the exit code to a balloon, a settings stage and event-log entries.
 * OpenBrowserOnError opens an error page only after a click on the icon. DoWork creates the
 * notification icon and shares it through a field, so Install and OpenBrowserOnError must run
 * after it is created and before it is disposed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Threading;
using ValneRa.WindowsNotificationArea;
using SOLVOFENUpdaterUtilities;
using StateEnum = SOLVOFENUpdaterUtilities.StatusValue;

namespace ValneRa.StateClasses
{
    class InstallState : State
    {
        /// <summary>
        /// Created in each DoWork run and disposed at its end; Install and OpenBrowserOnError read
        /// it, so they only work inside that window.
        /// </summary>
        private UpdaterNotificationIcon _windowsNotificationIcon;
        /// <summary>
        /// Loaded in Install from the embedded language resources; it supplies every balloon text.
        /// </summary>
        private ResourceManager _manager;
        /// <summary>
        /// Set by StateManager on each pass. When true, installation goes ahead without asking the
        /// user, unless the product is running, in which case the wait result decides instead.
        /// </summary>
        public bool ForceInstall = false;

        /// <summary>
        /// Polls once a second, for at most 60 seconds, for a process named after the executable
        /// file without its extension; for example, C:\App\Prod.exe is checked as Prod. Returns
        /// true once no such process is found, and false if it is still running after the last
        /// check.
        /// </summary>
        private static bool WaitForProcessToExit(string pathToExecutable)
        {
            string processName = Path.GetFileNameWithoutExtension(pathToExecutable);
            Logging.Info(String.Format(CultureInfo.InvariantCulture, "WaitForProcessToExit: {0}", processName));

            int exitWaitSeconds = 0;
            bool isProcessRunning = ProcessHelpers.IsRunning(processName);
            // Bounded at 60 sleeps: if the process ends before the third check, the loop stops
            // with 3 seconds waited and the method returns true.
            while (isProcessRunning && exitWaitSeconds < 60)
            {
                exitWaitSeconds++;
                Thread.Sleep(1000);
                isProcessRunning = ProcessHelpers.IsRunning(processName);
            }

            Logging.Info(String.Format(CultureInfo.InvariantCulture, "InstallState: WaitForProcessToExit: Waited: {0}s, process exited? {1}", exitWaitSeconds, isProcessRunning ? "no" : "yes"));

            return !isProcessRunning;
        }

        /// <summary>
        /// Decides whether to install now, then either runs Install or leaves the status at Stage
        /// 12 with the message Ready To Install.
        /// </summary>
        protected override void DoWork()
        {
            // Starts from the forced flag; the steps below may replace it.
            bool upgrade = this.ForceInstall;

            Logging.Info(String.Format(CultureInfo.InvariantCulture, "InstallState: DoWork: force install? {0} ", this.ForceInstall ? "yes" : "no"));
            Logging.Info(String.Format(CultureInfo.InvariantCulture, "InstallState: DoWork: product running? {0} ", this.ProductSetting.IsProductRunning() ? "yes" : "no"));
            // Without a download URL nothing is installed and no status is written.
            if (this.ProductUpdate.DownloadUrl == null)
            {
                Logging.Error("DoWork() Product.DownloadUrl = null");
                return;
            }

            // A running product gets up to a minute to exit. The wait result replaces the forced
            // flag, so a forced install still stops if the product stays open.
            if (ProductSetting.IsProductRunning())
            {
                upgrade = WaitForProcessToExit(this.ProductSetting.RestartProductAfterUpdate);
            }

            _windowsNotificationIcon = new UpdaterNotificationIcon(this.ProductSetting);
            if (!upgrade)
            {
                // Only an idle product lets the user choose, and the icon's WasClicked value after
                // the flyout becomes the decision.
                if (!ProductSetting.IsProductRunning())
                {
                    Logging.Info("InstallState: DoWork: Display notification icon");
                    _windowsNotificationIcon.DisplayIconandFlyOut();
                    upgrade = _windowsNotificationIcon.WasClicked;
                    Logging.Info(String.Format(CultureInfo.InvariantCulture, "InstallState: DoWork: {0}", upgrade ? "install selected" : "do not install"));
                }
                else
                {
                    // The product is still running, so installation is deferred; the icon is
                    // disposed here because this path returns early.
                    UpdateSettingsFile(StateEnum.Stage_12_CheckingInstallPhase, "Ready To Install");
                    _windowsNotificationIcon.Dispose();
                    return;
                }
            }

            if (upgrade)
            {
                // Stage 13 is written before the installer starts, so that stage is the stored one
                // while it runs.
                UpdateSettingsFile(StateEnum.Stage_13_CheckingProcessNotRunning, null);
                Install();
            }
            else
            {
                // The user did not choose to install, so the status goes back to the install-check
                // stage.
                UpdateSettingsFile(StateEnum.Stage_12_CheckingInstallPhase, "Ready To Install");
            }

            _windowsNotificationIcon.Dispose();
        }

        /// <summary>
        /// Runs the installer silently and reduces the outcome to one error code. 0 and 3010 count
        /// as success, 99 marks a cancelled elevation prompt, 999 an unknown extension, and -1 any
        /// other exception. Every other value is reported as a failed install.
        /// </summary>
        private void Install()
        {
            Logging.Info(String.Format(CultureInfo.InvariantCulture, "InstallState: Install: {0}", this.ProductUpdate.LocalFilePath));

            _manager = new ResourceManager("ValneRa.Languages.Resource", Assembly.GetExecutingAssembly());
            ProcessHandler process = new ProcessHandler();
            int errorCode = 0;

            // Shown with the largest int timeout while the installer runs.
            _windowsNotificationIcon.DisplayBalloonText(_manager.GetString("WNA_Installing"), Int32.MaxValue, false);

            try
            {
                string fileToRun = null;
                string arguments = string.Empty;
                // Matched exactly and case-sensitively. .exe runs directly, .msi installs through
                // msiexec /i and .msp patches through msiexec /p. Each runs quietly, without
                // restart, with the property that marks the install as coming from the updater.
                switch (Path.GetExtension(this.ProductUpdate.LocalFilePath))
                {
                    case ".exe":
                        fileToRun = this.ProductUpdate.LocalFilePath;
                        arguments = "SOLVOFEN_INSTALLEDVIAUPDATER=1 /q /norestart";
                        break;
                    case ".msi":
                        fileToRun = "msiexec";
                        arguments = String.Format(CultureInfo.InvariantCulture, "/i \"{0}\" SOLVOFEN_INSTALLEDVIAUPDATER=1 /qn /norestart", this.ProductUpdate.LocalFilePath);
                        break;
                    case ".msp":
                        fileToRun = "msiexec";
                        arguments = String.Format(CultureInfo.InvariantCulture, "/p \"{0}\" SOLVOFEN_INSTALLEDVIAUPDATER=1 /qn /norestart", this.ProductUpdate.LocalFilePath);
                        break;
                    default:
                        // Extension not found
                        errorCode = 999;
                        break;
                }

                // Only run if not default extention
                if (!String.IsNullOrEmpty(fileToRun))
                {
                    Logging.Info(String.Format(CultureInfo.InvariantCulture, "InstallState: Install: Run: {0}, Args: {1}", fileToRun, arguments));
                    // For a known extension the code set here replaces the initial 0.
                    errorCode = process.OpenProcess(fileToRun, arguments);
                }
                Logging.Info(String.Format(CultureInfo.InvariantCulture, "InstallState: Install: exitcode: {0} ", errorCode));
            }
            catch (Exception ex)
            {
                // The cancel condition is the result if a user selects no on the UAC prompt:
                // ERROR_CANCELLED (1223), whatever the language of its message
                var win32 = ex as Win32Exception;
                // Anything but a Win32Exception with code 1223 is a real failure (-1) and goes to
                // the event log; a cancelled prompt becomes 99 and is only logged.
                if (win32 == null || win32.NativeErrorCode != 1223)
                {
                    errorCode = -1;
                    EventLogHelper.WriteTypeEntry(ex, EventLogEntryType.Warning);
                }
                else
                {
                    errorCode = 99;
                    Logging.Exception(ex);
                }
            }

            // Each branch writes exactly one status stage and shows at most one result balloon.
            switch (errorCode)
            {
                case 0:   // Product successfully installed.
                    _windowsNotificationIcon.DisplayBalloonText(
                        string.Format(CultureInfo.CurrentCulture, _manager.GetString("WNA_Success_BalloonText"), ProductSetting.ProductName), 30000, true);
                    UpdateSettingsFile(StateEnum.Stage_14_InstallingWhileNotRunning, null);
                    break;
                case 99: // UAC Dialog "No" selected scenario
                    // No balloon and no browser; the install is offered again from Stage 12.
                    UpdateSettingsFile(StateEnum.Stage_12_CheckingInstallPhase, "Ready To Install");
                    break;
                case 999:   // Extension not found
                    _windowsNotificationIcon.DisplayBalloonText(
                        string.Format(CultureInfo.CurrentCulture, _manager.GetString("WNA_Failure_BalloonText"), ProductSetting.ProductName), 30000, true);
                    EventLogHelper.WriteTypeEntry(
                        string.Format(CultureInfo.InvariantCulture, "Invalid Installation Media"),
                        EventLogEntryType.Warning);
                    // The Stage 15 message is the fixed text here, not the error code.
                    UpdateSettingsFile(StateEnum.Stage_15_InstallationFailed, string.Format(CultureInfo.InvariantCulture, "Invalid Installation Media"));
                    OpenBrowserOnError(errorCode);
                    break;
                // Treated like success but with a restart balloon, and the restart utility is then
                // launched.
                case 3010:
                    _windowsNotificationIcon.DisplayBalloonText(
                        string.Format(CultureInfo.CurrentCulture, _manager.GetString("WNA_Restart_BalloonText"), ProductSetting.ProductName), 30000, true);
                    UpdateSettingsFile(StateEnum.Stage_14_InstallingWhileNotRunning, null);
                    UpdaterHelpers.LaunchUpdaterRestartUtility();
                    break;
                default:    // fatal error
                    _windowsNotificationIcon.DisplayBalloonText(
                        string.Format(CultureInfo.CurrentCulture, _manager.GetString("WNA_Failure_BalloonText"), ProductSetting.ProductName), 30000, true);
                    EventLogHelper.WriteTypeEntry(string.Format(
                        CultureInfo.InvariantCulture,
                        "Installation failed, returning {0} while trying to update {1} to {2}",
                        errorCode.ToString(CultureInfo.InvariantCulture),
                        this.ProductSetting.ProductName,
                        this.ProductUpdate.NextVersion), EventLogEntryType.Warning);
                    // For example, exit code 1603 is stored as Failed with 1603, and the same
                    // number goes into the error page query.
                    UpdateSettingsFile(StateEnum.Stage_15_InstallationFailed, String.Format(CultureInfo.InvariantCulture, "Failed with {0}", errorCode.ToString(CultureInfo.InvariantCulture)));
                    OpenBrowserOnError(errorCode);
                    break;
            }
        }

        /// <summary>
        /// Opens the error page with the system's default handler. It does so only when WasClicked
        /// is true; otherwise nothing opens.
        /// </summary>
        private void OpenBrowserOnError(int errorCode)
        {
            if (_windowsNotificationIcon.WasClicked)
            {
                // Spaces in the product name become underscores, so My Product is sent as
                // My_Product; the other values are inserted as they are.
                string redirect = String.Format(
                    CultureInfo.InvariantCulture,
                    "{0}/redirect.asp?target={1}&os={2}&lang={3}&product={4}&ver={5}&errorcode={6}",
                    "http://www.updates.example",
                    "tscupdatererror",
                    "win",
                    this.ProductSetting.LanguageKey,
                    this.ProductSetting.ProductName.Replace(" ", "_"),
                    this.ProductSetting.CurrentVersion,
                    errorCode.ToString(CultureInfo.InvariantCulture));

                Logging.Info(String.Format(CultureInfo.InvariantCulture, "InstallState: OpenBrowserOnError: Redirect: {0}", redirect));
                Process.Start(redirect);
            }
        }
    }
}
