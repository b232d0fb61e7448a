/*
 * Checks the downloaded file against the expected SHA-1 hash, recording Stage 10 on a match, or an
 * event-log warning and Stage 11 on a mismatch.
 */
using System.Diagnostics;
using System.Globalization;
using SOLVOFENUpdaterUtilities;
using StateEnum = SOLVOFENUpdaterUtilities.StatusValue;

namespace StateClasses
{
    class VerifyState : ValneRa.StateClasses.State
    {
        protected override void DoWork()
        {
            Logging.Info("VerifyState.DoWork");

            UpdateSettingsFile(StateEnum.Stage_09_Verifying, null);

            string hashResult = Hash.ComputeSHA1Hash(ProductUpdate.LocalFilePath);

            // Plain string equality, so both hashes must agree in case and format; on a mismatch
            // the computed hash becomes the stored message.
            if (ProductUpdate.FileHashCode == hashResult)
            {
                UpdateSettingsFile(StateEnum.Stage_10_VerificationSuccess, null);
            }
            else
            {
                EventLogHelper.WriteTypeEntry(
                    string.Format(CultureInfo.InvariantCulture, "Verification Failed using {0} to check {1} update to {2}", hashResult, ProductSetting.ProductName, ProductUpdate.NextVersion),
                    EventLogEntryType.Warning);

                UpdateSettingsFile(StateEnum.Stage_11_VerificationFailed, hashResult);
            }
        }
    }
}
