namespace Torritix.Obviria.Transfer
{
    /// <summary>
    /// The state of one file transfer. Completed, Failed and Cancelled are final.
    /// </summary>
    public enum TransferOperationStatus
    {
        Queued,
        Transferring,
        Paused,
        Completed,
        Failed,
        Cancelled
    }
}
