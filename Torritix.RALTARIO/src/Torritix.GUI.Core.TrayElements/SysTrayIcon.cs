using System;
using System.Windows;
using System.Windows.Media;
using H.NotifyIcon;

namespace Torritix.GUI.Core.TrayElements
{
    /// <summary>
    /// The program's icon in the notification area, which shows the program's balloons
    /// (ShowCustomBalloon). Dispose removes it.
    /// </summary>
    public class SysTrayIcon : TaskbarIcon
    {
        public SysTrayIcon()
        {
            IconSource = Application.Current.TryFindResource("productIcon") as ImageSource;
            ToolTipText = Application.Current.TryFindResource("localApplicationTitle") as string;
            ForceCreate(false);
        }
    }
}
