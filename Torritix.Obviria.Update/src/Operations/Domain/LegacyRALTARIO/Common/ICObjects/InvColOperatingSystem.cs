namespace Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.Common.ICObjects
{
    /// <summary>
    /// The operating system found by the inventory collector.
    /// </summary>
    public class InvColOperatingSystem
    {
        public InvColOperatingSystem(string arch)
        {
            Arch = arch ?? string.Empty;
        }

        /// <summary>
        /// The architecture: x64 or x86.
        /// </summary>
        public string Arch { get; private set; }
    }
}
