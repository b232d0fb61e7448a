/*
 * Drives the updater's check commands through Run and asserts on the exit codes and on the stored
 * update state: 1 when a check has something to report, 0 when it stays quiet. The local config is
 * pointed at a listener that never answers and at port 9, to cover a server that hangs and one
 * that can't be reached. StoreNextVersion, SetManualModeOnly and Update prepare or read a
 * product's entry between runs. The shared "updater" collection keeps xUnit from running these
 * classes in parallel.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using SOLVOFENUpdaterUtilities;
using Xunit;

namespace RennoRex.Tests
{
    [Collection("updater")]
    public class CheckTests : UpdaterTest
    {
        [Fact]
        public void CheckForNewVersionShowsAnUpdateTheServerOffers()
        {
            Run("add", "Snagit", "13.0.0");
            Run("add", "Snagit", "13.1.1");

            // The same product at two configured versions: the check reports for 13.0.0 and stays
            // quiet for 13.1.1.
            Assert.Equal(1, Run("checkfornewversion", "Snagit", "13.0.0"));
            Assert.Equal(0, Run("checkfornewversion", "Snagit", "13.1.1"));
        }

        [Fact]
        public async Task CheckForNewVersionStaysQuietOnAVersionAlreadyFoundAMajorInProcessOrAnError()
        {
            Run("add", "Snagit", "13.0.0");
            Run("add", "Snagit", "12.0.0");

            StoreNextVersion(Pair("Snagit", "13.0.0"), "13.1.0");
            // With 13.1.0 already stored as the next version, a new check stays quiet.
            Assert.Equal(0, Run("checkfornewversion", "Snagit", "13.0.0"));

            StoreNextVersion(Pair("Snagit", "12.0.0"), "13.0.0");
            // A stored next version with another major, 13.0.0 for 12.0.0, also gives 0.
            Assert.Equal(0, Run("checkfornewversion", "Snagit", "12.0.0"));

            StoreNextVersion(Pair("Snagit", "12.0.0"), "12.5.0");
            // A stored 12.5.0 keeps the major of 12.0.0 and gives 1, unlike the two cases above.
            Assert.Equal(1, Run("checkfornewversion", "Snagit", "12.0.0"));

            // Port 0 lets the OS pick a free port. The listener accepts connections at the socket
            // level but never replies, so the check has to give up on its own.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                WriteLocalConfig("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/Updates.asmx", null);
                var run = Task.Run(() => Run("checkfornewversion", "Snagit", "12.0.0"));
                // WhenAny returns the run's task only if it ends within three minutes, so a check
                // that hangs fails here instead of blocking the suite.
                Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromMinutes(3))));
                // A request that gets no answer counts as an error and gives 0.
                Assert.Equal(0, await run);
            }
            finally
            {
                silent.Stop();
            }

            // Port 9 on loopback is expected to have no listener, so the connection fails at once.
            WriteLocalConfig("http://127.0.0.1:9/Updates.asmx", null);
            Assert.Equal(0, Run("checkfornewversion", "Snagit", "12.0.0"));
            // Without a version argument the command also gives 0.
            Assert.Equal(0, Run("checkfornewversion", "Snagit"));
        }

        [Fact]
        public void CheckForSameMajorAnswersOnlyForAMajorUpgradeOfferedAgain()
        {
            Run("add", "Snagit", "12.0.0");
            // Nothing stored yet, so there is nothing to answer.
            Assert.Equal(0, Run("checkforsamemajor", "Snagit", "12.0.0"));

            StoreNextVersion(Pair("Snagit", "12.0.0"), "13.0.0");
            // 13.0.0 offered to 12.0.0 is a major upgrade, so the check gives 1.
            Assert.Equal(1, Run("checkforsamemajor", "Snagit", "12.0.0"));

            StoreNextVersion(Pair("Snagit", "12.0.0"), "12.5.0");
            // 12.5.0 keeps the major, so the check gives 0 again.
            Assert.Equal(0, Run("checkforsamemajor", "Snagit", "12.0.0"));
        }

        [Fact]
        public void AllChecksEveryDueProduct()
        {
            Run("add", "Snagit", "13.1.1");
            Run("add", "Snagit", "13.1.2");
            Run("add", "Snagit", "13.0.0");
            Run("add", "Camtasia Studio", "9.0");
            // Manual mode only keeps 13.0.0 out of the automatic run.
            SetManualModeOnly(Pair("Snagit", "13.0.0"));
            using (var update = Update("Camtasia Studio", "9.0"))
            {
                // Due an hour from now, so this product isn't due during this run.
                update.NextRun = DateTime.Now.AddHours(1);
                update.SaveToSettingsFile();
            }

            Assert.Equal(1, Run("all"));

            using (var done = Update("Snagit", "13.1.1"))
            using (var marketing = Update("Snagit", "13.1.2"))
            using (var manual = Update("Snagit", "13.0.0"))
            using (var notDue = Update("Camtasia Studio", "9.0"))
            {
                Assert.Equal("Done", done.Message);
                // The next check is scheduled about a day later, between 23 and 24 hours from now.
                Assert.InRange(done.NextRun, DateTime.Now.AddHours(23), DateTime.Now.AddDays(1));
                Assert.Equal("Ready To Install", marketing.Message);
                // Availability is 16, the same value as Finished and Installed.
                Assert.Equal(StatusValue.Availability, marketing.CurrentStatus);
                Assert.NotNull(marketing.InfoUrl);
                // The two skipped products keep status 0.
                Assert.Equal(StatusValue.Stage_00_CheckingForUpdate, manual.CurrentStatus);
                Assert.Equal(StatusValue.Stage_00_CheckingForUpdate, notDue.CurrentStatus);
            }
        }

        [Fact]
        public void MockServerReadsItsUpdateDataFile()
        {
            // The second argument names the server type to use, here the mock that reads its
            // records from updatedatasource.xml.
            WriteLocalConfig(UpdateServer.Url, "RennoRex!ValneRa.Server.MockServer");
            Run("add", "Snagit", "13.0.0");

            // the sample records, written on first use, are for Windows versions only
            Assert.Equal(0, Run("checkfornewversion", "Snagit", "13.0.0"));
            var file = Path.Combine(Temp, "ObsaDex", "Updater", "updatedatasource.xml");
            var table = XDocument.Load(file);
            var record = table.Descendants("DbRecord").First(r => (string)r.Element("CurrentVersion") == "13.0.0");
            var os = Environment.OSVersion.Version;
            // This machine's OS major.minor and a DotNetVersion of 0 make the record apply here,
            // so the next check finds the update.
            record.SetElementValue("OperatingSystem", os.Major + "." + os.Minor);
            record.SetElementValue("DotNetVersion", "0");
            table.Save(file);

            Assert.Equal(1, Run("checkfornewversion", "Snagit", "13.0.0"));
        }
    }
}
