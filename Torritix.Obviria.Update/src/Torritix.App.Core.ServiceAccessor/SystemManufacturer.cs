using System;
using System.Linq;
using Torritix.Obviria.FrameworkCore.WMI;
using Torritix.Obviria.UserSettings.Configuration.Constants;

namespace Torritix.App.Core.ServiceAccessor
{
    /// <summary>
    /// The maker of this computer.
    /// </summary>
    public static class SystemManufacturer
    {
        /// <summary>
        /// The maker that the computer system reports.
        /// </summary>
        public static Manufacturer GetSystemManufacturerViaService()
        {
            Manufacturer manufacturer;
            if (Enum.TryParse(ComputerSystem.GetInstances().First().Manufacturer, true, out manufacturer))
            {
                return manufacturer;
            }

            return Manufacturer.Other;
        }
    }
}
