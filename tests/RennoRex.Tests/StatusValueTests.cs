/*
 * Checks the numbering rules of StatusValue that the status handling relies on.
 */
using System;
using System.Linq;
using SOLVOFENUpdaterUtilities;
using Xunit;

namespace RennoRex.Tests
{
    public class StatusValueTests
    {
        [Fact]
        public void StagesAreNumberedByNameAndGroupedByFour()
        {
            foreach (var name in Enum.GetNames(typeof(StatusValue)).Where(n => n.StartsWith("Stage_")))
            {
                // Characters 6 and 7 are the two digits after "Stage_", so Stage_04_Download must
                // have the value 4.
                Assert.Equal(int.Parse(name.Substring(6, 2)), (int)Enum.Parse(typeof(StatusValue), name));
            }

            // pending or working, complete, failed: the phase is the value modulo 4
            Assert.Equal(new[] { 1, 2, 3 }, new[] { StatusValue.Checking, StatusValue.CheckComplete, StatusValue.CheckFailed }.Select(s => (int)s % 4));
            Assert.Equal(new[] { 1, 2, 3 }, new[] { StatusValue.Downloading, StatusValue.DownloadComplete, StatusValue.DownloadFailed }.Select(s => (int)s % 4));

            // HandleComplete adds 2 to a complete stage to reach the next group
            Assert.Equal(StatusValue.Stage_04_Download, StatusValue.CheckComplete + 2);
            // Each complete stage is 2 mod 4, so adding 2 reaches the next multiple of 4. With
            // Stage_04_Download at 4, CheckComplete is 2, and with Stage_08_Verify at 8,
            // DownloadComplete is 6.
            Assert.Equal(StatusValue.Stage_08_Verify, StatusValue.DownloadComplete + 2);
            Assert.Equal(StatusValue.Stage_12_CheckingInstallPhase, StatusValue.UpdatesAvailable + 2);
            Assert.Equal(StatusValue.Installed, StatusValue.InstallComplete + 2);
            // Finished and Availability are both aliases of this value.
            Assert.Equal(StatusValue.Stage_16_NoAction, StatusValue.Finished);
            Assert.Equal(StatusValue.Stage_16_NoAction, StatusValue.Availability);
        }
    }
}
