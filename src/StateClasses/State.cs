namespace ValneRa.StateClasses
{
   using System;
   using System.ComponentModel;
   using System.Diagnostics;
   using System.Diagnostics.CodeAnalysis;
   using System.Globalization;
   using System.IO;

   using SOLVOFENUpdaterUtilities;

   /// <summary>
   /// An object to manage the state of the updater for a single product
   /// </summary>
   internal abstract class State
   {
      /// <summary>
      /// A state manager needs the current model
      /// </summary>
      public ProductUpdateViewModel ProductUpdate { protected get; set; }

      public ProductSettingViewModel ProductSetting { protected get; set; }

      public string GetInstallerDownloadFolder()
      {
         return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                 "\\ObsaDex\\Updater\\Installers";
      }

      /// <summary>
      /// Runs the current state
      /// </summary>
      /// <devdoc>
      /// C# does not support private/protected interfaces so I was forced to make this public so
      /// it would be inherited.  Hence MUST NOT use this in the client side code.
      /// </devdoc>
      public void DoCorrectActionForCurrentState()
      {
         // Statuses are laid out in groups of four: pending, working, complete, failed; the
         // remainder selects the phase.
         var state = (int)ProductUpdate.CurrentStatus % 4;
         Logging.Info("DoCorrectActionForCurrentState: State=" + state.ToString(CultureInfo.InvariantCulture));

         switch (state)
         {
            case 0:        // Pending
               DoWork();
               break;

            case 1:        // Working
               DoWork();
               break;

            case 2:        // Successfully Complete
               HandleComplete();
               break;

            case 3:        // Failed
               HandleFailed();
               break;
         }
      }

      /// <summary>
      /// Do the work for the state.
      /// </summary>
      protected abstract void DoWork();

      /// <summary>
      /// Handle the state moving to complete
      /// </summary>
      internal virtual void HandleComplete()
      {
         // Store current StatusValue then change it to an adjacent 'Complete' state
         var originalStatus = ProductUpdate.CurrentStatus;
         // Relies on the enum layout: a pending or working value plus two is its complete value.
         ProductUpdate.CurrentStatus += 2;           // adjacent COMPLETE state = Original + 2; fails assuming CurrentStatus is FAILED

         // Switches on the value before the increment.
         switch (originalStatus)
         {
            case StatusValue.UpdatesAvailable:
               // When the product is running the complete state is saved; otherwise settings stay
               // at UpdatesAvailable for background polling.
               if (ProductSetting.IsProductRunning())
               {
                  UpdateSettingsFile(ProductUpdate.CurrentStatus, "Ready To Install");
               }

               // otherwise we leave settings state as UpdatesAvailable
               // and give the control back to the client... we will then poll
               // in the background until we get a signal that the product has shut down.
               // Could use WMI for that.
               break;

            case StatusValue.InstallComplete:
               Logging.Info(string.Format(CultureInfo.InvariantCulture,
                                            "HandleComplete: InstallComplete: Current: {0}, Next: {1}",
                                            ProductSetting.CurrentVersion, ProductUpdate.NextVersion));
               UpdateSettingsFile(ProductUpdate.CurrentStatus, "Installed");

               Logging.Info(string.Format(CultureInfo.InvariantCulture,
                                            "RestartProductAfterUpdate: {0}",
                                            ProductSetting.RestartProductAfterUpdate));

               // Expectation is to use svcupdater with key data to call the product to ask it to
               // auto start the program, but the product is totally elevated... ugh
               if (!string.IsNullOrEmpty(ProductSetting.RestartProductAfterUpdate))
               {
                  using (var process = new Process())
                  {
                     var info = new ProcessStartInfo
                     {
                        FileName = ProductSetting.RestartProductAfterUpdate,
                        CreateNoWindow = false,
                        UseShellExecute = false
                     };
                     process.StartInfo = info;

                     // Start returns false when no new process was created; reading ExitCode then
                     // may throw as no process is attached.
                     var startOk = process.Start();
                     if (!startOk)
                     {
                        Logging.Error(
                           string.Format(CultureInfo.InvariantCulture, "{0} did not start. Exit code={1}",
                           ProductSetting.ProductName, process.ExitCode));
                     }
                  }
               }

               break;
         }

         // Any success resets the retry counter that HandleFailed increments.
         ProductUpdate.RetryCount = 0; // reinit our retry count.
      }

      /// <summary>
      /// Handle the state moving to Failed
      /// </summary>
      internal void HandleFailed()
      {
         // A partial or bad installer is removed so a retry downloads it again.
         if (ProductUpdate.LocalFilePath != null && File.Exists(ProductUpdate.LocalFilePath))
         {
            File.Delete(ProductUpdate.LocalFilePath);
         }

         UpdateSettingsFile(StatusValue.Finished, null);

         // indicate error value as TryUpdateLaterState can use it
         ProductUpdate.RetryCount += 1;
      }

      /// <summary>
      /// Updates the product setting file for the given product with the new status and message
      /// </summary>
      /// <param name="status">status to set.</param>
      /// <param name="message">message to display in status bar.</param>
      [Localizable(false)]
      protected void UpdateSettingsFile(StatusValue status, string message)
      {
         Logging.Info(string.Format(CultureInfo.InvariantCulture,
                      "UpdateSettingsFile: status: {0}; message: {1}", status, message));

         ProductUpdate.CurrentStatus = status;
         // A null or empty message keeps the previous message in the saved settings.
         if (!string.IsNullOrEmpty(message))
         {
            ProductUpdate.Message = message;
         }

         ProductUpdate.SaveToSettingsFile();
      }
   }
}
