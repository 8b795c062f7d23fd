using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.Obviria.Update.XmlModels;

namespace Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common.ICObjects
{
    /// <summary>
    /// The computer's inventory as the catalog analysis reads it.
    /// </summary>
    public class ScanInventory
    {
        private readonly Inventory _inventory;

        public ScanInventory(Inventory inventory)
        {
            _inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
        }

        public string SystemId
        {
            get { return _inventory.SystemId; }
        }

        public List<InvColDevice> GetSystemDevices()
        {
            return _inventory.Devices;
        }

        public InvColOperatingSystem GetOperatingSystemInfo()
        {
            return new InvColOperatingSystem(_inventory.OsArchitecture);
        }

        /// <summary>
        /// The first device with these PCI IDs (blank or "*" sub IDs match any), or, when no
        /// device ID is given, with this component ID; null when none.
        /// </summary>
        public InvColDevice GetDevice(string deviceId, string subDeviceId, string subVendorId, string vendorId, string componentId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return _inventory.Devices.FirstOrDefault(device => string.Equals(device.ComponentID, componentId, StringComparison.OrdinalIgnoreCase));
            }

            return _inventory.Devices.FirstOrDefault(device =>
                string.Equals(device.DeviceID, deviceId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(device.VendorID, vendorId, StringComparison.OrdinalIgnoreCase)
                && IsAnyOrEqual(subDeviceId, device.SubDeviceID)
                && IsAnyOrEqual(subVendorId, device.SubVendorID));
        }

        private static bool IsAnyOrEqual(string wanted, string actual)
        {
            return string.IsNullOrEmpty(wanted) || wanted == "*" || string.Equals(wanted, actual, StringComparison.OrdinalIgnoreCase);
        }
    }
}
