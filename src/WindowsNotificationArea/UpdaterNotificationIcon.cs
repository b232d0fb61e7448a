/*
 * Shows a tray icon with a balloon message and can block the calling thread until the balloon is
 * dismissed. DisplayBalloonText replaces any earlier icon, wires three balloon events and shows
 * the tip. The Shown event sets FormNotClosed to true, and the Clicked or Closed events clear it.
 * WaitForBalloonToClose pumps Windows messages while that flag stays true, for up to 30 seconds,
 * and only when the toast registry setting allows notifications; it then disposes the icon. After
 * the wait, WasClicked tells the caller whether the user clicked the balloon.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Resources;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using SOLVOFENUpdaterUtilities;

namespace ValneRa.WindowsNotificationArea
{
    public class UpdaterNotificationIcon : IDisposable
    {
        /// <summary>
        /// Recreated on each DisplayBalloonText call after the previous instance is disposed, so
        /// this object shows at most one icon at a time.
        /// </summary>
        private NotifyIcon _windowsNotificationIcon;
        private readonly ResourceManager _manager;
        private readonly ProductSettingViewModel _viewModel;
        private bool _disposed;
        /// <summary>
        /// Set to true when the balloon appears and to false when it is clicked or closed; the wait
        /// loop runs while it stays true.
        /// </summary>
        public bool FormNotClosed { get; set; }
        public bool WasClicked { get; set; }
        public UpdaterNotificationIcon(ProductSettingViewModel viewModel)
        {
            _viewModel = viewModel;
            _manager = new ResourceManager("ValneRa.Languages.Resource", Assembly.GetExecutingAssembly());
        }
     
        public void DisplayIconandFlyOut()
        {
            // Reset here so that a click on an earlier balloon does not carry over to this one.
            WasClicked = false;
            // Passing int.MaxValue asks for the longest display time, and waitForClose true blocks
            // until the balloon is dismissed or 30 seconds pass.
            DisplayBalloonText(
                string.Format(CultureInfo.CurrentCulture, _manager.GetString("WNA_BalloonText"), _viewModel.ProductName), 
                int.MaxValue, true);
        }

        private void _windowsNotificationIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            WasClicked = true;
            // ensures that the WaitForBalloonToClose loop exits.
            FormNotClosed = false;
        }

        private void _windowsNotificationIcon_BalloonTipClosed(object sender, EventArgs e)
        {
            FormNotClosed = false;
        }

        public void DisplayBalloonText(string message, int millisecondsToDisplay, bool waitForClose)
        {
            // Disposing the old icon removes it from the notification area before its replacement
            // appears.
            if (_windowsNotificationIcon != null)
                _windowsNotificationIcon.Dispose();

            _windowsNotificationIcon = new NotifyIcon();
            //strip off the executable file name from the path.
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The icon file is loaded from the same folder as the executing assembly.
            _windowsNotificationIcon.Icon = new Icon(Path.Combine(dir, "SOLVOFENIcon.ico"));
            _windowsNotificationIcon.Text = _manager.GetString("WNA_Text");
            _windowsNotificationIcon.Visible = true;
            // The handlers are attached before ShowBalloonTip so that the events raised by showing
            // the tip reach them.
            _windowsNotificationIcon.BalloonTipShown += _windowsNotificationIcon_BalloonTipShown;
            _windowsNotificationIcon.BalloonTipClicked += _windowsNotificationIcon_BalloonTipClicked;
            _windowsNotificationIcon.BalloonTipClosed += _windowsNotificationIcon_BalloonTipClosed;
            _windowsNotificationIcon.ShowBalloonTip(millisecondsToDisplay, _manager.GetString("WNA_Text"), message, ToolTipIcon.Info);

            // Without the wait, the method returns at once and the icon stays visible until the
            // next call or Dispose.
            if (waitForClose)
                WaitForBalloonToClose();
        }

        private void _windowsNotificationIcon_BalloonTipShown(object sender, EventArgs e)
        {
            Logging.Info(string.Format(CultureInfo.InvariantCulture, "_windowsNotificationIcon_BalloonTipShown fired"));
            // Only this handler sets the flag to true, so the wait loop keeps running only after
            // the balloon has actually been shown.
            FormNotClosed = true;
        }


        /// <summary>
        /// Returns true if toasts are enabled in the registry.  
        /// </summary>
        private bool IsToastEnabled()
        {
            try
            {
                using (var key =
                    Registry.CurrentUser.OpenSubKey(
                        "Software\\Microsoft\\Windows\\CurrentVersion\\PushNotifications"))
                if (key != null)
                {
                    var regvalue = key.GetValue("ToastEnabled");
                    // A ToastEnabled value of 0 gives false and 1 gives true. A missing value
                    // gives false, while a missing key falls through to the default of true.
                    return regvalue != null && Convert.ToInt32(regvalue, CultureInfo.InvariantCulture) != 0;
                }

                //return true by default
                return true;
            }
            catch (Exception)
            {
                // Any registry error counts as toasts being disabled, which skips the wait.
                return false;
            }
        }

        /// <summary>
        /// This is needed because in this case the notification icon is being instantiated on a background thread
        /// The calling method must wait for this to return before continuing so that the program won't shut down
        /// OR we missed the balloon tip closed event.
        /// </summary>
        private void WaitForBalloonToClose()
        {
            Logging.Info(string.Format(CultureInfo.InvariantCulture,"WaitForBalloonToClose start: FormNotClosed: {0}", FormNotClosed));
            if (IsToastEnabled())
            {
                Logging.Info(string.Format(CultureInfo.InvariantCulture,"WaitForBalloonToClose: Toasts are enabled"));
                var dt = DateTime.Now;
                bool hasTimeLapsed = false;
                // The loop body always runs at least once. If the balloon is clicked 5 seconds in,
                // the loop ends after about 5 seconds; otherwise it ends when 30 seconds have
                // passed since dt.
                do
                {
                    hasTimeLapsed = (DateTime.Now - dt).TotalSeconds >= 30;
                    // DoEvents pumps pending messages so that the balloon events can run on this
                    // thread and change FormNotClosed.
                    Application.DoEvents();
                    
                } while (FormNotClosed && !hasTimeLapsed);
            }
            else
            {
                Logging.Info(string.Format(CultureInfo.InvariantCulture,"WaitForBalloonToClose: Toasts are disabled "));
            }
            Logging.Info(string.Format(CultureInfo.InvariantCulture,"WaitForBalloonToClose end: FormNotClosed: {0}", FormNotClosed));
            // ensure that the icon is removed from the taskbar.
            if (_windowsNotificationIcon != null)
                _windowsNotificationIcon.Dispose();
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                    if (_windowsNotificationIcon != null)
                        _windowsNotificationIcon.Dispose();
                   
            }
            // The flag is set outside the check, so any later call does nothing.
            _disposed = true;
        }
    }
}
