namespace Torritix.Obviria.Transfer
{
    /// <summary>
    /// Hands out the transfer manager of an application.
    /// </summary>
    public static class FileTransferManagerFactory
    {
        public static FileTransferManager GetTransferManager(string applicationName)
        {
            return new FileTransferManager(applicationName);
        }
    }
}
