using System;
using System.Runtime.InteropServices;

namespace Torritix.GUI.Core.Interop
{
    /// <summary>
    /// Windows functions that WPF does not offer.
    /// </summary>
    public static class WinApi
    {
        /// <summary>
        /// Brings the window to the front and gives it the keyboard focus.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
