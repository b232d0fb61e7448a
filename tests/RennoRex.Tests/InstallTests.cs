/*
 * Runs the install and all commands against the update server and checks what each leaves behind:
 * the state in the settings file, the file in Installers and the log. xUnit creates a new instance
 * for each test, so the constructor empties Installers before every one. Each download therefore
 * starts from an empty folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SOLVOFENUpdaterUtilities;
using Xunit;

namespace RennoRex.Tests
{
    /// <summary>
    /// Each install or balloon that waits for its close holds a run for up to 30 seconds.
    /// </summary>
    [Collection("updater")]
    public class InstallTests : UpdaterTest
    {
        /// <summary>
        /// This is the folder FileDownload writes into, under UpdaterHelpers.UpdaterFolder.
        /// </summary>
        private static readonly string Installers = Path.Combine(UpdaterHelpers.UpdaterFolder, "Installers");

        public InstallTests()
        {
            if (Directory.Exists(Installers))
            {
                Directory.Delete(Installers, true);
            }
        }

        [Fact]
        public void InstallDownloadsVerifiesAndInstallsTheUpdate()
        {
            Run("add", "Snagit", "13.0.0");
            // A version that isn't configured does nothing and gives 0.
            Assert.Equal(0, Run("Snagit", "12.9.9", "install"));

            // A configured product runs the whole cycle, from check to install, and gives 1.
            Assert.Equal(1, Run("Snagit", "13.0.0", "install"));
            using (var update = Update("Snagit", "13.0.0"))
            {
                Assert.Equal("Installed", update.Message);
                Assert.Equal(StatusValue.Installed, update.CurrentStatus);
            }
            // The download keeps the file name from the end of its URL.
            Assert.True(File.Exists(Path.Combine(Installers, "Snagit13_1_0.msi")));
        }

        [Fact]
        public void AllRunsTheCycleForEachDueProductAndAsksBeforeInstalling()
        {
            Run("add", "Snagit", "13.0.0");
            Run("add", "Snagit", "13.1.0");
            var log = Path.Combine(UpdaterHelpers.UpdaterFolder, "Updater.log");
            // The log's length before the run, so only text this run appends is searched. A
            // missing log counts as 0.
            var logStart = File.Exists(log) ? new FileInfo(log).Length : 0;

            Assert.Equal(1, Run("all"));

            using (var asked = Update("Snagit", "13.0.0"))
            using (var badHash = Update("Snagit", "13.1.0"))
            {
                Assert.Equal("Ready To Install", asked.Message);
                // 13.0.0 stops at stage 12, asking before installing, instead of installing.
                Assert.Equal(StatusValue.Stage_12_CheckingInstallPhase, asked.CurrentStatus);
                // 13.1.0's downloaded file fails the hash check.
                Assert.Equal(StatusValue.Stage_11_VerificationFailed, badHash.CurrentStatus);
            }
            // The log is decoded as UTF-8 from a byte offset, because the stored length counts
            // bytes, not characters.
            Assert.Contains("BalloonTipShown fired", Encoding.UTF8.GetString(File.ReadAllBytes(log).Skip((int)logStart).ToArray()));
        }

        [Fact]
        public void AFileWithAnotherHashFailsVerificationAndTheRunAfterAFailureChecksAgain()
        {
            Run("add", "Snagit", "13.1.0");
            // With port 9 nothing answers, so the check fails.
            WriteLocalConfig("http://127.0.0.1:9/Updates.asmx", null);
            Run("Snagit", "13.1.0", "install");
            using (var update = Update("Snagit", "13.1.0"))
            {
                // CheckFailed is 3, Stage_03_CheckingServerFailed.
                Assert.Equal(StatusValue.CheckFailed, update.CurrentStatus);
            }

            WriteLocalConfig(UpdateServer.Url, null);
            // After a failure, the next run checks again and goes on to verification.
            Assert.Equal(1, Run("Snagit", "13.1.0", "install"));
            string fileHash;
            using (var sha1 = SHA1.Create())
            {
                // The same form as Hash.ComputeSHA1Hash: upper-case hex with the dashes removed.
                fileHash = BitConverter.ToString(sha1.ComputeHash(File.ReadAllBytes(Path.Combine(Stubs, "installers", "Snagit13_1_1.msi")))).Replace("-", "");
            }
            using (var update = Update("Snagit", "13.1.0"))
            {
                Assert.Equal(StatusValue.Stage_11_VerificationFailed, update.CurrentStatus);
                // The failure message holds the hash of the file actually downloaded, here the
                // 13.1.1 stub.
                Assert.Equal(fileHash, update.Message);
            }
        }

        [Fact]
        public void ARefusedPackageOrAnUnknownInstallerTypeFailsTheInstall()
        {
            Run("add", "Camtasia Studio", "9.0");
            Run("add", "Camtasia Studio", "9.1");

            // Each product is installed in its own run. Neither result is asserted, as both are
            // checked below.
            Run("Camtasia Studio", "9.0", "install");
            Run("Camtasia Studio", "9.1", "install");

            using (var refused = Update("Camtasia Studio", "9.0"))
            using (var unknown = Update("Camtasia Studio", "9.1"))
            {
                // msiexec's 1620 (package could not be opened); a Linux exit code keeps its low 8 bits
                Assert.Equal("Failed with " + (1620 & 0xFF), refused.Message);
                // The same status as ARefusedPackage's stage, 15.
                Assert.Equal(StatusValue.Stage_15_InstallationFailed, refused.CurrentStatus);
                // An installer type the updater doesn't know fails with a message of its own.
                Assert.Equal("Invalid Installation Media", unknown.Message);
            }
        }
    }
}
