/*
 * Downloads the update installer when a network is available and records Downloading, then
 * DownloadComplete or DownloadFailed, in the settings file. DoWork blocks its thread: it polls the
 * download every 500 ms, calls Stop on it while the Stop flag is set, and then waits until one of
 * the two completion handlers sets _hasFinishedDownloading.
 */
namespace ValneRa.StateClasses
{
   using System;
   using System.Globalization;
   using System.Net.NetworkInformation;
   using System.Threading;

   using SOLVOFENUpdaterUtilities;

   internal class DownloadState : State
   {
      private bool _hasFinishedDownloading;
      public bool Stop { get; set; }

      protected override void DoWork()
      {
         Logging.Info("DownloadState.DoWork");

         if (NetworkInterface.GetIsNetworkAvailable())
         {
            // Reset before each download so that a true value left from an earlier run cannot end
            // the wait below early.
            _hasFinishedDownloading = false;

            UpdateSettingsFile(StatusValue.Downloading, null);

            using (var download = new FileDownload(ProductUpdate.DownloadUrl.ToString()))
            {
               download.FileDownloadFailed += DownloaderFileDownloadFailed;
               download.FileDownloadSucceeded += DownloaderFileDownloadSucceeded;

               download.Start();
               while (download.IsRunning)
               {
                  // see if we need to stop this
                  if (Stop)
                  {
                     // This is called on every poll while Stop stays true; the loop ends only when
                     // IsRunning turns false.
                     download.Stop();
                  }

                  Thread.Sleep(500);
               }
            }

            // wait for the download completed event
            while (!_hasFinishedDownloading)
            {
               Thread.Sleep(1);
            }
         }
         else
         {
            Logging.Warning(string.Format(CultureInfo.InvariantCulture,
                                         "Internet Access Not Present"));
            UpdateSettingsFile(StatusValue.DownloadFailed, "Internet Access Not Present");
         }
      }

      private void DownloaderFileDownloadSucceeded(object sender, EventArgs e)
      {
         UpdateSettingsFile(StatusValue.DownloadComplete, null);
         _hasFinishedDownloading = true;
      }

      private void DownloaderFileDownloadFailed(object sender, DownloadFailedEventArgs e)
      {
         UpdateSettingsFile(StatusValue.DownloadFailed, e.Exception.Message);
         _hasFinishedDownloading = true;
      }
   }
}
