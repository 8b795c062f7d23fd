using System;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace Torritix.Obviria.ServiceShell.Core
{
    /// <summary>
    /// Asks the Windows service control manager about a service.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class ServiceHelper
    {
        /// <summary>
        /// True when the service is installed and running; false when it is stopped, starting,
        /// disabled or not installed.
        /// </summary>
        public static bool GetServiceRunningStatus(string serviceName)
        {
            using (ServiceController controller = new ServiceController(serviceName))
            {
                try
                {
                    return controller.Status == ServiceControllerStatus.Running;
                }
                catch (InvalidOperationException)
                {
                    // The service is not installed.
                    return false;
                }
            }
        }
    }
}
