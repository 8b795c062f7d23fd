using System.Collections.Generic;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common.ICObjects;

namespace Torritix.Obviria.Update.XmlModels
{
    /// <summary>
    /// What the hardware inventory collector reports: the model's system ID, the OS architecture
    /// and the devices with their installed applications.
    /// </summary>
    public class Inventory
    {
        public string SystemId { get; set; }

        public string OsArchitecture { get; set; }

        public List<InvColDevice> Devices { get; set; } = new List<InvColDevice>();
    }
}
