// Stand-in for the Windows hardware inventory collector: reports the simulated computer's
// devices and installed applications instead of scanning the machine.
using Torritix.Obviria.Stubs;
using Torritix.Obviria.Update.XmlModels;

namespace Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common.ICObjects
{
    /// <summary>
    /// Collects the computer's inventory from the simulated computer's file.
    /// </summary>
    public static class InventoryCollector
    {
        /// <summary>
        /// The inventory of the computer named by RALTARIO_COMPUTER.
        /// </summary>
        public static Inventory Collect()
        {
            return Collect(SimulatedComputer.FilePath);
        }

        public static Inventory Collect(string computerFilePath)
        {
            SimulatedComputer computer = SimulatedComputer.Load(computerFilePath);
            return new Inventory
            {
                SystemId = computer.SystemID,
                OsArchitecture = computer.OSArchitecture,
                Devices = computer.Devices
            };
        }
    }
}
