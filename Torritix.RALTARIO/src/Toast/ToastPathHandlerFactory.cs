using System;
using System.Windows;
using System.Windows.Interop;
using Torritix.GUI.Core.Interop;
using Torritix.Obviria.FrameworkCore.RequestHandler;
using Torritix.RALTARIO.ViewModels.Concrete;

namespace Torritix.RALTARIO.Toast
{
    /// <summary>
    /// The actions of a toast, by the path of its activation URI (raltario.centennial:toasthandler/install
    /// or .../viewdetails) or by its buttons: both bring the main window forward with the
    /// notification's updates; install also installs them. Without the updates of a notification,
    /// the main window checks for updates.
    /// </summary>
    public class ToastPathHandlerFactory : IPathHandlerFactory
    {
        public const string INSTALL = "install";
        public const string VIEW_DETAILS = "viewdetails";

        public IPathHandler CreateHandler(string path)
        {
            string action = path.Trim('/').ToLowerInvariant();
            return action == INSTALL || action == VIEW_DETAILS ? new ToastPathHandler(action) : null;
        }

        /// <summary>
        /// False when there is no main window to show.
        /// </summary>
        public static bool RunAction(string action)
        {
            MainWindow mainWindow = App.Current.MainWindow as MainWindow;
            if (mainWindow == null)
            {
                return false;
            }

            App.Current.CanShowMainWindow = true;
            mainWindow.Show();
            mainWindow.WindowState = WindowState.Normal;
            mainWindow.Activate();
            WinApi.SetForegroundWindow(new WindowInteropHelper(mainWindow).Handle);

            UpdateViewModel updateViewModel = App.Current.ViewModelLocator.UpdateViewModel;
            if (updateViewModel.IsUpdateOperationInProgress)
            {
                return true;
            }

            if (App.Current.AvailableUpdates == null)
            {
                updateViewModel.Initialize();
                return true;
            }

            updateViewModel.ShowUpdates(App.Current.AvailableUpdates);
            if (action == INSTALL)
            {
                updateViewModel.InstallUpdates(App.Current.AvailableUpdates);
            }
            return true;
        }

        private sealed class ToastPathHandler : IPathHandler
        {
            private readonly string _action;

            public ToastPathHandler(string action)
            {
                _action = action;
            }

            public object Handle(Uri uri)
            {
                return RunAction(_action);
            }
        }
    }
}
