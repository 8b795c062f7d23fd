using System;

namespace Torritix.Obviria.ServiceShell.Core
{
    /// <summary>
    /// The service that a client needs is not installed. The desktop program catches it at its start; with
    /// the engine in the program's own process, no call of this build throws it.
    /// </summary>
    public class ServiceNotInstalledException : Exception
    {
    }
}
