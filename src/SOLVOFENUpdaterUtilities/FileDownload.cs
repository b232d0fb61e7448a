/*
 * Downloads one URL into UpdaterFolder\Installers on a background thread and reports the outcome
 * by raising one of two events on that thread. Start sets the running flag before the thread
 * starts, so IsRunning is already true when Start returns. The worker clears the flag in finally,
 * whether the download succeeded or threw. Stop calls CancelAsync and Dispose releases the same
 * WebClient the worker uses.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace SOLVOFENUpdaterUtilities
{
    public class DownloadFailedEventArgs : EventArgs
    {
        public DownloadFailedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    /// <summary>
    /// Downloads one file into the Installers folder, under the file name of its URL. It runs on a
    /// thread of its own, as the caller sleeps on its thread until one of the events comes.
    /// </summary>
    public class FileDownload : IDisposable
    {
        private readonly string _url;
        private readonly WebClient _client = new WebClient();
        /// <summary>
        /// This is volatile because the worker thread writes it while other threads poll IsRunning.
        /// </summary>
        private volatile bool _isRunning;

        public FileDownload(string url)
        {
            _url = url;
        }

        public event EventHandler FileDownloadSucceeded;
        public event EventHandler<DownloadFailedEventArgs> FileDownloadFailed;

        public bool IsRunning
        {
            get { return _isRunning; }
        }

        public void Start()
        {
            _isRunning = true;
            new Thread(Download) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _client.CancelAsync();
        }

        private void Download()
        {
            try
            {
                var folder = Path.Combine(UpdaterHelpers.UpdaterFolder, "Installers");
                Directory.CreateDirectory(folder);
                // The local name is the text after the URL's last slash, for example
                // .../Snagit13_1_0.msi becomes Installers\Snagit13_1_0.msi. A later download with
                // the same name overwrites the earlier file.
                _client.DownloadFile(_url, Path.Combine(folder, Path.GetFileName(_url)));
                if (FileDownloadSucceeded != null)
                {
                    FileDownloadSucceeded(this, EventArgs.Empty);
                }
            }
            catch (Exception e)
            {
                // Any exception from the try ends here, a folder that can't be created included.
                // The handler runs on the worker thread, not the caller's.
                if (FileDownloadFailed != null)
                {
                    FileDownloadFailed(this, new DownloadFailedEventArgs(e));
                }
            }
            finally
            {
                _isRunning = false;
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
