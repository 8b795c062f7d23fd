// Stand-in for Windows management (last boot time, restart, BitLocker): answers from and writes
// to the simulated computer's file.
using System;
using System.Globalization;
using Torritix.Obviria.Stubs;

namespace Torritix.App.Core.ServiceAccessor
{
    /// <summary>
    /// The computer's boot time, restart and BitLocker state.
    /// </summary>
    public static class WindowsManagement
    {
        public static DateTime LastRebootTime()
        {
            return SimulatedComputer.Load(SimulatedComputer.FilePath).LastBootTime;
        }

        /// <summary>
        /// Restarts the simulated computer: its last boot time becomes now and a suspended
        /// BitLocker is on again.
        /// </summary>
        public static void Restart()
        {
            SimulatedComputer.SetValue(SimulatedComputer.FilePath, "LastBootTime", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            if (SimulatedComputer.Load(SimulatedComputer.FilePath).BitLocker == "Suspended")
            {
                // Suspension lasts until the next restart.
                SimulatedComputer.SetValue(SimulatedComputer.FilePath, "BitLocker", "On");
            }
        }

        /// <summary>
        /// True while BitLocker protects the system drive (neither off nor suspended).
        /// </summary>
        public static bool IsBitLockerOn()
        {
            return string.Equals(SimulatedComputer.Load(SimulatedComputer.FilePath).BitLocker, "On", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Suspends BitLocker until the next restart.
        /// </summary>
        public static void SuspendBitLocker()
        {
            SimulatedComputer.SetValue(SimulatedComputer.FilePath, "BitLocker", "Suspended");
        }
    }
}
