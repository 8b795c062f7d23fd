// Stand-in for WMI's Win32_ComputerSystem: answers from the simulated computer's file.
using System.Collections.Generic;
using Torritix.Obviria.Stubs;

namespace Torritix.Obviria.FrameworkCore.WMI
{
    /// <summary>
    /// The computer system as WMI reports it.
    /// </summary>
    public sealed class ComputerSystem
    {
        public string Manufacturer { get; private set; }

        public string Model { get; private set; }

        /// <summary>
        /// The computer's one ComputerSystem instance.
        /// </summary>
        public static IEnumerable<ComputerSystem> GetInstances()
        {
            SimulatedComputer computer = SimulatedComputer.Load(SimulatedComputer.FilePath);
            return new[] { new ComputerSystem { Manufacturer = computer.Manufacturer, Model = computer.Model } };
        }
    }
}
