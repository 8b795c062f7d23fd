using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Torritix.App.Core.ServiceAccessor;
using Torritix.GUI.Core.TrayElements;
using Torritix.RALTARIO.Toast;

namespace Torritix.RALTARIO.TrayElements
{
    /// <summary>
    /// The balloon of a notification above the tray icon: its message, a details link, the
    /// action button (download, install or restart) and the remind-later (or close) button.
    /// Each button closes the balloon and removes the tray icon.
    /// </summary>
    public partial class ToasterUpdatesReady : UserControl
    {
        private string _balloonIcon;

        public ToasterUpdatesReady()
        {
            InitializeComponent();
        }

        public string Message
        {
            get { return messageText.Text; }
            set { messageText.Text = value; }
        }

        /// <summary>
        /// The pack path of the balloon's image, such as /ObveLia;component/Resources/....
        /// </summary>
        public string BalloonIcon
        {
            get { return _balloonIcon; }
            set
            {
                _balloonIcon = value;
                balloonImage.Source = new BitmapImage(new Uri("pack://application:,,," + value));
            }
        }

        private void InstallNow_Click(object sender, RoutedEventArgs e)
        {
            CloseBalloon();
            if (App.Current.SystemRebootScheduled || App.Current.UpdatesAppliedRequiresReboot || App.Current.BiosUpdatesRequiresReboot)
            {
                WindowsManagement.Restart();
            }
            else
            {
                ToastPathHandlerFactory.RunAction(ToastPathHandlerFactory.INSTALL);
            }
        }

        private void ViewDetails_Click(object sender, RoutedEventArgs e)
        {
            CloseBalloon();
            ToastPathHandlerFactory.RunAction(ToastPathHandlerFactory.VIEW_DETAILS);
        }

        private void RemindLater_Click(object sender, RoutedEventArgs e)
        {
            CloseBalloon();
        }

        private static void CloseBalloon()
        {
            SysTrayIcon trayIcon = App.Current.SystemTrayIcon;
            if (trayIcon != null)
            {
                trayIcon.CloseBalloon();
                trayIcon.Dispose();
                App.Current.SystemTrayIcon = null;
            }
        }
    }
}
