namespace ValneRa.StateClasses
{
   using System;
   using System.Collections.Generic;
   using System.Collections.ObjectModel;
   using System.Globalization;
   using System.IO;
   using System.Windows;

   using Microsoft.Win32;

   using ValneRa.Server;

   using SOLVOFENUpdaterUtilities;

   /// <summary>
   /// Update state while fetching data from server.
   /// </summary>
   internal class CheckingState : State
   {
      protected override void DoWork()
      {
         Logging.Info("CheckingState.DoWork");

         // Status is saved as Checking before the request so a crash leaves a visible in-progress
         // state.
         UpdateSettingsFile(StatusValue.Checking, null);

         UpdateData update;
         try
         {
            update = GetUpdate(ProductSetting);
         }
         catch (UpdateException exc)
         {
            UpdateSettingsFile(StatusValue.CheckFailed, exc.Message);
            return;
         }

         // An object with all four fields null is treated the same as no update.
         if (update == null || (update.DownloadLink == null && update.InfoLink == null && update.FileHashCode == null && update.NextVersion == null))
         {
            // No update exists.
            UpdateSettingsFile(StatusValue.CheckComplete, null);

            // HACK: do a little sleep so we don't return back to the ui too early...
            System.Threading.Thread.Sleep(100);

            UpdateSettingsFile(StatusValue.Finished, "Done");
         }
         else
         {
            if (update.DownloadLink != null && !string.IsNullOrEmpty(update.DownloadLink.Trim()))
            {
               // Throws UriFormatException for a non-absolute link.
               ProductUpdate.DownloadUrl = new Uri(update.DownloadLink);

               // The local file keeps the last path segment of the link, e.g.
               // ".../Snagit13_1_0_bld7494.msi" saves as Snagit13_1_0_bld7494.msi in the installer
               // folder.
               var fileName = Path.GetFileName(update.DownloadLink);
               if (fileName != null)
               {
                  ProductUpdate.LocalFilePath = Path.Combine(GetInstallerDownloadFolder(), fileName);
               }
            }

            // The marketing link should only be provided when an update isn't available
            // but if not then ignore it.
            if (update.InfoLink != null && !string.IsNullOrEmpty(update.InfoLink.Trim()))
            {
               ProductUpdate.InfoUrl = new Uri(update.InfoLink);
            }

            ProductUpdate.FileHashCode = update.FileHashCode;
            ProductUpdate.NextVersion = update.NextVersion;

            // indicate that we found an update
            UpdateSettingsFile(StatusValue.CheckComplete, null);
         }
      }

      public static UpdateData GetUpdate(ProductSettingViewModel productSetting)
      {
         // Bugzilla #20941 Apply .NET4.6 to Updater to fix XP update on .NET 4.6
         var osVersion = Environment.OSVersion.Version;
         // XP reports major version 5; it is replaced by a fixed 5.1 version whose build number
         // encodes the service pack.
         if (osVersion.Major == 5) // XP and XP64
         {
            osVersion = MakeXPVersionNumbersWorkLikeVistaAndSeven();
         }
         Version dotNetVersion = GetHighestVersion();

         var server = UpdateServerFactory.GetUpdateServer();
         return server.GetUpdates(productSetting, osVersion, dotNetVersion);
      }

      private static Version MakeXPVersionNumbersWorkLikeVistaAndSeven()
      {
         var osinfo = Environment.OSVersion.ToString();
         Version result;

         if (osinfo.Contains("Service Pack 1"))
         {
            // Build 2601, 2602, 2603 stand for SP1 to SP3 and 2600 for none; OS matching only uses
            // major and minor.
            result = new Version(5, 1, 2601, 0);
         }
         else if (osinfo.Contains("Service Pack 2"))
         {
            result = new Version(5, 1, 2602, 0);
         }
         else if (osinfo.Contains("Service Pack 3"))
         {
            result = new Version(5, 1, 2603, 0);
         }
         else
         {
            result = new Version(5, 1, 2600, 0);
         }

         return result;
      }

      internal override void HandleComplete()
      {
         Logging.Info(string.Format(CultureInfo.InvariantCulture,
           "CheckingState.HandleComplete  DownloadUrl = {0}, NextVersionAlreadyInstalled = {1}, InfoUrl = {2}",
           ProductUpdate.DownloadUrl == null ? "null" : ProductUpdate.DownloadUrl.ToString(),
           ProductUpdate.NextVersionAlreadyInstalled() ? "true" : "false",
           ProductUpdate.InfoUrl == null ? "null" : ProductUpdate.InfoUrl.ToString()));

         // A marketing link without a download link ends the cycle with an availability message
         // rather than the normal complete transition.
         if ((ProductUpdate.DownloadUrl == null) && (ProductUpdate.InfoUrl != null))
         {
            Logging.Info("CheckingState.HandleComplete - Updating settings file for marketing message.");
            UpdateSettingsFile(StatusValue.Availability, "Ready To Install");
         }
         else
         {
            Logging.Info("CheckingState.HandleComplete - letting base class handle all other cases.");
            base.HandleComplete();
         }
      }

      private static Version GetHighestVersion()
      {
         // Starting at 0.0 means a machine with no readable .NET entries reports 0.0.
         var highVersion = new Version(0, 0);
         foreach (var v in InstalledDotNetVersions())
         {
            if (v > highVersion)
            {
               highVersion = v;
            }
         }

         return highVersion;
      }

      /// <summary>
      /// Find out what versions of the .NET framework are installed.  Returns results in a collection of strings.
      /// </summary>
      /// <remarks>Uses the logic (code) from the Microsoft "Checking for the .NET Framework 4 programmatically "
      /// http://msdn.microsoft.com/library/bb822049.aspx with following additions. They add:
      ///    Determining which .NET Client Profile version is installed.
      ///    Determining the release number of the most recent update that has been applied to the .NET Framework
      ///    Determining whether .NET Framework 1.0 RTM is installed.
      ///    Determining whether .NET Compact Framework 1.0 RTM is installed.
      /// </remarks>
      private static IEnumerable<Version> InstalledDotNetVersions()
      {
         var versions = new Collection<Version>();

         const string subkey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";
         using (var ndpKey = Registry.LocalMachine.OpenSubKey(subkey))
         {
            if (ndpKey != null)
            {
               foreach (var versionKeyName in ndpKey.GetSubKeyNames())
               {
                  // Each version key is probed itself and through its Client and Full subkeys;
                  // duplicates are dropped in GetDotNetVersion.
                  GetDotNetVersion(ndpKey.OpenSubKey(versionKeyName), versionKeyName, versions);

                  using (var subKey = ndpKey.OpenSubKey(versionKeyName))
                  if (subKey != null)
                  {
                     GetDotNetVersion(subKey.OpenSubKey("Client"), versionKeyName, versions);
                  }

                  using (var openSubKey = ndpKey.OpenSubKey(versionKeyName))
                  if (openSubKey != null)
                  {
                     GetDotNetVersion(openSubKey.OpenSubKey("Full"), versionKeyName, versions);
                  }
               }
            }
         }

         return versions;
      }

      private static void GetDotNetVersion(RegistryKey parentKey, string subVersionName, Collection<Version> versions)
      {
         // The key is opened by the caller for this call alone and closed here.
         using (parentKey)
         if (parentKey != null)
         {
            var installed = Convert.ToString(parentKey.GetValue("Install"), CultureInfo.InvariantCulture);
            // Only keys whose Install value is exactly 1 count.
            if (installed == "1")
            {
               var version = Convert.ToString(parentKey.GetValue("Version"), CultureInfo.InvariantCulture);
               if (string.IsNullOrEmpty(version))
               {
                  // Falls back to the key name without its leading "v", e.g. "v3.5" gives 3.5; new
                  // Version throws if the name is not numeric.
                  version = subVersionName.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? subVersionName.Substring(1) : subVersionName;
               }

               var dotNetVersion = new Version(version);

               if (!versions.Contains(dotNetVersion)) versions.Add(dotNetVersion);
            }
         }
      }
   }
}
