/*
 * Exercises SettingFileHelper and the product view models against the settings file, which
 * UpdaterTest empties before each test and restores after it. Entries are created through
 * CreateDefaultSettingsForProduct, changed through view models saved with SaveToSettingsFile, and
 * read back through fresh view models or the helper's queries. The class joins the "updater"
 * collection, so the shared server fixture starts first.
 */
using System.Linq;
using SOLVOFENUpdaterUtilities;
using Xunit;

namespace RennoRex.Tests
{
    [Collection("updater")]
    public class SettingFileHelperTests : UpdaterTest
    {
        [Fact]
        public void SavingTheUpdateStateKeepsTheSettingsAndAddsNoEntry()
        {
            SettingFileHelper.CreateDefaultSettingsForProduct(Pair("Snagit", "13.0.0"));
            // Edits the file directly, so it needs the entry created on the line above, or Single
            // would throw.
            SetManualModeOnly(Pair("Snagit", "13.0.0"));

            using (var update = Update("Snagit", "13.0.0"))
            {
                update.CurrentStatus = StatusValue.Availability;
                update.Message = "Ready To Install";
                update.InfoUrl = new System.Uri("http://www.updates.example/info");
                update.SaveToSettingsFile();
            }
            // No entry exists for version 14.0.0, and the count below shows that saving it still
            // leaves the file with one entry.
            using (var update = Update("Snagit", "14.0.0"))
            {
                update.Message = "Done";
                update.SaveToSettingsFile();
            }

            Assert.Equal(1, SettingFileHelper.NumberOfConfiguredProducts);
            // Fresh view models read the saved values back, and ManualModeOnly must survive the
            // save of the other fields.
            using (var setting = new ProductSettingViewModel(Pair("Snagit", "13.0.0")))
            using (var update = Update("Snagit", "13.0.0"))
            {
                Assert.True(setting.ManualModeOnly);
                Assert.Equal("ENU", setting.LanguageKey);
                // Availability and Stage_16_NoAction share one value, so this checks that the
                // saved status round-trips.
                Assert.Equal(StatusValue.Stage_16_NoAction, update.CurrentStatus);
                Assert.Equal("Ready To Install", update.Message);
                Assert.Equal("http://www.updates.example/info", update.InfoUrl.ToString());
            }
        }

        [Fact]
        public void EveryVersionOfAProductIsKeptAndListed()
        {
            SettingFileHelper.CreateDefaultSettingsForProduct(Pair("Snagit", "13.0.0"));
            SettingFileHelper.CreateDefaultSettingsForProduct(Pair("Snagit", "13.1.0"));
            SettingFileHelper.CreateDefaultSettingsForProduct(Pair("Camtasia Studio", "9.0"));

            // Versions come back in the order their entries were created.
            Assert.Equal(new[] { "13.0.0", "13.1.0" }, SettingFileHelper.GetAllCurrentVersionsInstalledOfProduct("Snagit"));
            Assert.Equal(new[] { "Snagit/13.0.0", "Snagit/13.1.0", "Camtasia Studio/9.0" },
                SettingFileHelper.GetListOfProductsToCheck().Select(e => e.Key + "/" + e.Value));

            SettingFileHelper.RemoveSettingsForProduct(Pair("Snagit", "13.0.0"));
            Assert.Equal(new[] { "13.1.0" }, SettingFileHelper.GetAllCurrentVersionsInstalledOfProduct("Snagit"));
        }

        [Fact]
        public void NextVersionAlreadyInstalledLooksAtTheConfiguredVersions()
        {
            SettingFileHelper.CreateDefaultSettingsForProduct(Pair("Snagit", "13.0.0"));
            SettingFileHelper.CreateDefaultSettingsForProduct(Pair("Snagit", "13.1.0"));
            using (var update = Update("Snagit", "13.0.0"))
            {
                update.NextVersion = "13.1.0";
                Assert.True(update.NextVersionAlreadyInstalled());
                update.NextVersion = "13.1.1";
                Assert.False(update.NextVersionAlreadyInstalled());
            }
        }
    }
}
