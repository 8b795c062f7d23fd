using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Torritix.Obviria.FrameworkCore.ApplicationModel
{
    /// <summary>
    /// How the program was installed.
    /// </summary>
    public static class ApplicationRuntime
    {
        private const int APPMODEL_ERROR_NO_PACKAGE = 15700;

        /// <summary>
        /// True when the program runs from an app package (MSIX, the desktop bridge), whose
        /// local folder Windows redirects.
        /// </summary>
        public static bool IsContainerized
        {
            get
            {
                if (!OperatingSystem.IsWindows())
                {
                    return false;
                }

                int length = 0;
                return GetCurrentPackageFullName(ref length, null) != APPMODEL_ERROR_NO_PACKAGE;
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder packageFullName);
    }
}
