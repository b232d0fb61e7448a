/*
 * Covers the updater's management commands: add, remove, reseterrors, createlogsource and
 * removetask. Each is checked through the settings file or through folders under Temp that the
 * tests create and inspect. Adding any product also adds the updater's own entry under its
 * assembly version. Removing the last product drops that entry too.
 */
using System.IO;
using SOLVOFENUpdaterUtilities;
using Xunit;

namespace RennoRex.Tests
{
    [Collection("updater")]
    public class ProgramTests : UpdaterTest
    {
        /// <summary>
        /// The version CreateInitialSettingsForUpdater registers, read from the same assembly that
        /// holds StatusValue.
        /// </summary>
        private static readonly string UpdaterVersion = typeof(StatusValue).Assembly.GetName().Version.ToString();

        [Fact]
        public void AddCreatesTheProductAndTheUpdaterEntry()
        {
            // Adding the updater by its own name still makes a single entry, under the assembly
            // version rather than 9.9.
            Assert.Equal(0, Run("add", "ObsaDex Updater", "9.9"));
            Assert.Equal(1, SettingFileHelper.NumberOfConfiguredProducts);
            Assert.True(SettingFileHelper.IsProductConfigured(Pair("ObsaDex Updater", UpdaterVersion)));

            Assert.Equal(0, Run("add", "Snagit", "13.0.0"));
            // Adding the same pair again gives 0 and adds nothing, leaving two entries: Snagit and
            // the updater.
            Assert.Equal(0, Run("add", "Snagit", "13.0.0"));
            Assert.Equal(2, SettingFileHelper.NumberOfConfiguredProducts);
            using (var update = Update("Snagit", "13.0.0"))
            {
                Assert.Equal(StatusValue.Stage_00_CheckingForUpdate, update.CurrentStatus);
                // A new product is due at once.
                Assert.True(update.NextRun <= System.DateTime.Now);
            }
        }

        [Fact]
        public void RemoveDropsTheUpdaterOnlyWithTheLastProduct()
        {
            Run("add", "Snagit", "13.0.0");
            Run("add", "Camtasia Studio", "9.0");

            // Removing a version that isn't configured changes nothing, leaving Snagit, Camtasia
            // and the updater.
            Assert.Equal(0, Run("remove", "Snagit", "12.0"));
            Assert.Equal(3, SettingFileHelper.NumberOfConfiguredProducts);

            Assert.Equal(0, Run("remove", "Snagit", "13.0.0"));
            Assert.False(SettingFileHelper.IsProductConfigured(Pair("Snagit", "13.0.0")));
            // The updater stays while any product remains.
            Assert.True(SettingFileHelper.IsProductConfigured(Pair("ObsaDex Updater", UpdaterVersion)));

            Assert.Equal(0, Run("remove", "Camtasia Studio", "9.0"));
            // Removing the last product also removes the updater's entry, leaving none.
            Assert.Equal(0, SettingFileHelper.NumberOfConfiguredProducts);
        }

        [Fact]
        public void RemovingTheUpdaterLeavesTheProducts()
        {
            Run("add", "Snagit", "13.0.0");
            // Removing the updater leaves the products alone.
            Assert.Equal(0, Run("remove", "ObsaDex Updater", UpdaterVersion));
            Assert.Equal(1, SettingFileHelper.NumberOfConfiguredProducts);
            Assert.True(SettingFileHelper.IsProductConfigured(Pair("Snagit", "13.0.0")));
        }

        [Fact]
        public void ResetErrorsClearsTheMessageAndExits()
        {
            Run("add", "Snagit", "13.0.0");
            using (var update = Update("Snagit", "13.0.0"))
            {
                update.CurrentStatus = StatusValue.Stage_15_InstallationFailed;
                update.Message = "Failed with 1620";
                update.SaveToSettingsFile();
            }

            Assert.Equal(0, Run("reseterrors", "Snagit", "13.0.0"));
            using (var update = Update("Snagit", "13.0.0"))
            {
                // reseterrors sets the status to 16, Installed, and clears Message.
                Assert.Equal(StatusValue.Installed, update.CurrentStatus);
                Assert.Equal(string.Empty, update.Message);
            }
            // The command neither adds nor removes entries: Snagit and the updater remain.
            Assert.Equal(2, SettingFileHelper.NumberOfConfiguredProducts);
        }

        [Fact]
        public void CreateLogSourceCreatesTheSourceInTheApplicationLog()
        {
            Assert.Equal(0, Run("createlogsource"));
            Assert.True(Directory.Exists(Path.Combine(Temp, "eventlog", "Application", "ObsaDex Updater")));
        }

        [Fact]
        public void RemoveTaskDeletesTheUpdatersTask()
        {
            var tasks = Path.Combine(Temp, "tasks");
            Directory.CreateDirectory(tasks);
            // Only the file named after the updater's task should be deleted, while Other remains.
            File.WriteAllText(Path.Combine(tasks, "ObsaDex Updater"), "");
            File.WriteAllText(Path.Combine(tasks, "Other"), "");

            Assert.Equal(0, Run("removetask"));
            Assert.Equal(new[] { Path.Combine(tasks, "Other") }, Directory.GetFiles(tasks));
        }
    }
}
