using System.Collections.Generic;

namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// The result of installing a driver library: each attempted driver's result in install
    /// order, or, when the library was refused, Validate's message.
    /// </summary>
    public sealed class DriverLibraryOperationResult : OperationResult
    {
        public DriverLibraryOperationResult(List<DriverInstallResult> drivers, bool isRebootRequired)
        {
            Drivers = drivers;
            IsRebootRequired = isRebootRequired;
        }

        public DriverLibraryOperationResult(string errorMessage, bool isNotForThisSystem)
        {
            Drivers = new List<DriverInstallResult>();
            ErrorMessage = errorMessage;
            IsNotForThisSystem = isNotForThisSystem;
        }

        /// <summary>
        /// One entry per driver release of this model that was attempted; empty when refused.
        /// </summary>
        public List<DriverInstallResult> Drivers { get; private set; }

        /// <summary>
        /// True when an installed driver asks for a restart of the computer.
        /// </summary>
        public bool IsRebootRequired { get; private set; }

        /// <summary>
        /// True when the library has no drivers for this computer's model and devices.
        /// </summary>
        public bool IsNotForThisSystem { get; private set; }

        /// <summary>
        /// Why the library was refused (its manifest could not be read, or it is not for this
        /// system); null when its drivers were attempted.
        /// </summary>
        public string ErrorMessage { get; private set; }
    }
}
