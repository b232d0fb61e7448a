/*
 * Drives the update state machine: it repeatedly maps the saved status to a worker state object
 * and runs it until the status carries a message. Before the loop, a failed stage from an earlier
 * run is reset to Stage 16 with an empty message. GetStateObject turns Stage 16 back into Stage
 * 00, so a failed run restarts at the server check. The same state object is reused as long as the
 * status stays within its group of stages.
 */
using System;
using System.Globalization;
using System.Threading;
using SOLVOFENUpdaterUtilities;
using StateEnum = SOLVOFENUpdaterUtilities.StatusValue;

namespace ValneRa.StateClasses
{
    static class StateManager
    {
        /// <summary>
        /// forceInstall is copied onto the install state on every pass, because a new InstallState
        /// can be created whenever the status enters that group.
        /// </summary>
        internal static void IterateThroughTheStates(ProductSettingViewModel productSetting, ProductUpdateViewModel productUpdate, bool forceInstall)
        {
            State stateObject = null;
            // Only the four failed stages are reset; any other saved status resumes where it left
            // off.
            if (productUpdate.CurrentStatus == StateEnum.Stage_03_CheckingServerFailed 
                || productUpdate.CurrentStatus == StateEnum.Stage_07_DownloadFailed
                || productUpdate.CurrentStatus == StateEnum.Stage_11_VerificationFailed
                || productUpdate.CurrentStatus == StateEnum.Stage_15_InstallationFailed)
            {
                productUpdate.CurrentStatus = StateEnum.Stage_16_NoAction;
                productUpdate.Message = string.Empty;
                productUpdate.SaveToSettingsFile();
            }
            Logging.Info(String.Format(CultureInfo.InvariantCulture, "StateManager: IterateThroughTheStates: Message: {0}, Install? {1}",
                productUpdate.Message, forceInstall ? "yes" : "no"));

            // A non-empty message is the only way out of this loop.
            while (String.IsNullOrEmpty(productUpdate.Message))
            {
                GetStateObject(productSetting, productUpdate, ref stateObject);

                // Exact type check; only InstallState receives the forced flag.
                if (stateObject.GetType() == typeof(InstallState))
                    ((InstallState)stateObject).ForceInstall = forceInstall;

                stateObject.DoCorrectActionForCurrentState();
                // Just to be safe, delay a bit - don't eat up all the resources on the PC
                Thread.Sleep(25);
            }
        }

        /// <summary>
        /// Each group of four stages maps to one worker type. A new object is created only when
        /// none exists or the current one has a different type, so anything the object holds
        /// survives between passes. A null update returns with stateObject untouched.
        /// </summary>
        internal static void GetStateObject(ProductSettingViewModel productSetting, ProductUpdateViewModel productUpdate, ref State stateObject)
        {
            if (productUpdate == null)
                return;

            // First check to see if the states should be changed, if not, leave the current state
            // Could be null if we haven't created any objects yet
            var typeOfWorkerObject = stateObject != null ? stateObject.GetType() : null;
            Logging.Info("GetStateObject: Status=" + productUpdate.CurrentStatus);
            
            // A status not listed below leaves the current object as it is.
            switch (productUpdate.CurrentStatus)
            {
                // In this stage, we go to the server and see if there is an update
                case StateEnum.Stage_00_CheckingForUpdate:
                case StateEnum.Stage_01_CheckingUpdateAvailable:
                case StateEnum.Stage_02_CheckingServerSuccess:
                case StateEnum.Stage_03_CheckingServerFailed:
                    if (stateObject == null ||
                        typeOfWorkerObject != typeof(CheckingState))
                        stateObject = new CheckingState();
                    break;

                case StateEnum.Stage_04_Download:
                case StateEnum.Stage_05_DownloadComplete:
                case StateEnum.Stage_06_ReadyToInstall:
                case StateEnum.Stage_07_DownloadFailed:
                    if (stateObject == null ||
                        typeOfWorkerObject != typeof(DownloadState))
                        stateObject = new DownloadState();
                    break;

                case StateEnum.Stage_08_Verify:
                case StateEnum.Stage_09_Verifying:
                case StateEnum.Stage_10_VerificationSuccess:
                case StateEnum.Stage_11_VerificationFailed:
                    if (stateObject == null ||
                        typeOfWorkerObject != typeof(global::StateClasses.VerifyState))
                        stateObject = new global::StateClasses.VerifyState();
                    break;

                case StateEnum.Stage_12_CheckingInstallPhase:
                case StateEnum.Stage_13_CheckingProcessNotRunning:
                case StateEnum.Stage_14_InstallingWhileNotRunning:
                case StateEnum.Stage_15_InstallationFailed:
                    if (stateObject == null ||
                        typeOfWorkerObject != typeof(InstallState))
                        stateObject = new InstallState();
                    break;

                case StateEnum.Stage_16_NoAction:
                    // Stage 00 is saved first, so both the next pass and a later run start with
                    // the server check.
                    productUpdate.CurrentStatus = StateEnum.Stage_00_CheckingForUpdate;
                    productUpdate.SaveToSettingsFile();
                    if (stateObject == null ||
                        typeOfWorkerObject != typeof(CheckingState))
                        stateObject = new CheckingState();
                    break;
            }

            // The current view models are attached on every call, including to a reused object.
            if (stateObject != null)
            {
                stateObject.ProductUpdate = productUpdate;
                stateObject.ProductSetting = productSetting;
            }
        }
    }
}
