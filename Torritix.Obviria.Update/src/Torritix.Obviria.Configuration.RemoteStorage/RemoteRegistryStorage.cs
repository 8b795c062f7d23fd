using System.Runtime.Versioning;
using Torritix.Obviria.Configuration.Storage;

namespace Torritix.Obviria.Configuration.RemoteStorage
{
    /// <summary>
    /// The registry key that the update service keeps for its clients. The engine runs in the
    /// client's own process (Torritix.Obviria.Update.Update), so the key is read and written
    /// directly, with the rights of the client's user.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class RemoteRegistryStorage : RegistryStorage
    {
        public RemoteRegistryStorage(string keyPath)
            : base(keyPath)
        {
        }
    }
}
