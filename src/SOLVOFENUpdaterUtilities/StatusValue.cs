/*
 * Numbers the stages of one product's update, stored as integers in the settings file, and adds
 * short aliases. Each alias shares a value with a stage member, so the enum has only 17 distinct
 * values, 0 to 16. Finished, Availability, Installed and Stage_16_NoAction are all 16 and compare
 * equal, and turning 16 into a name may give any of them.
 */
namespace SOLVOFENUpdaterUtilities
{
    /// <summary>
    /// The update stages, in groups of four: pending, working, complete, failed
    /// (see State.DoCorrectActionForCurrentState). The short names stand for the stages where they are set.
    /// </summary>
    public enum StatusValue
    {
        Stage_00_CheckingForUpdate = 0,
        Stage_01_CheckingUpdateAvailable = 1,
        Stage_02_CheckingServerSuccess = 2,
        Stage_03_CheckingServerFailed = 3,
        Stage_04_Download = 4,
        Stage_05_DownloadComplete = 5,
        Stage_06_ReadyToInstall = 6,
        Stage_07_DownloadFailed = 7,
        Stage_08_Verify = 8,
        Stage_09_Verifying = 9,
        Stage_10_VerificationSuccess = 10,
        Stage_11_VerificationFailed = 11,
        Stage_12_CheckingInstallPhase = 12,
        Stage_13_CheckingProcessNotRunning = 13,
        Stage_14_InstallingWhileNotRunning = 14,
        Stage_15_InstallationFailed = 15,
        Stage_16_NoAction = 16,

        Checking = Stage_01_CheckingUpdateAvailable,
        CheckComplete = Stage_02_CheckingServerSuccess,
        CheckFailed = Stage_03_CheckingServerFailed,
        /// <summary>
        /// Downloading is 5, the value of Stage_05_DownloadComplete, not of Stage_04_Download.
        /// </summary>
        Downloading = Stage_05_DownloadComplete,
        DownloadComplete = Stage_06_ReadyToInstall,
        DownloadFailed = Stage_07_DownloadFailed,
        UpdatesAvailable = Stage_10_VerificationSuccess,
        /// <summary>
        /// InstallComplete is 14, the same as Stage_14_InstallingWhileNotRunning.
        /// </summary>
        InstallComplete = Stage_14_InstallingWhileNotRunning,
        Finished = Stage_16_NoAction,
        Availability = Stage_16_NoAction,
        Installed = Stage_16_NoAction
    }
}
