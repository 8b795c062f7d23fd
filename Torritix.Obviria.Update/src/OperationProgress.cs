using System;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// A snapshot of an operation's progress. Completion and StageCompletion run from 0 to 1.
    /// Exception is the fault of a faulted operation (an AggregateException around the cause).
    /// </summary>
    public sealed class OperationProgress
    {
        public OperationProgress(Guid operationId, string owner, string invocationName, string itemName, long bytesDownloaded, long totalBytesToDownload,
                                 int currentItem, int totalItem, ProgressStage stage, float stageCompletion, float completion,
                                 bool isCancellationRequested, bool isFaulted, bool isCanceled, bool isCompleted, Exception exception)
        {
            OperationId = operationId;
            Owner = owner;
            InvocationName = invocationName;
            ItemName = itemName;
            BytesDownloaded = bytesDownloaded;
            TotalBytesToDownload = totalBytesToDownload;
            CurrentItem = currentItem;
            TotalItem = totalItem;
            Stage = stage;
            StageCompletion = stageCompletion;
            Completion = completion;
            IsCancellationRequested = isCancellationRequested;
            IsFaulted = isFaulted;
            IsCanceled = isCanceled;
            IsCompleted = isCompleted;
            Exception = exception;
        }

        public Guid OperationId { get; private set; }

        /// <summary>
        /// The application that started the operation.
        /// </summary>
        public string Owner { get; private set; }

        public string InvocationName { get; private set; }

        public string ItemName { get; private set; }

        public long BytesDownloaded { get; private set; }

        public long TotalBytesToDownload { get; private set; }

        public int CurrentItem { get; private set; }

        public int TotalItem { get; private set; }

        public ProgressStage Stage { get; private set; }

        public float StageCompletion { get; private set; }

        public float Completion { get; private set; }

        public bool IsCancellationRequested { get; private set; }

        public bool IsFaulted { get; private set; }

        public bool IsCanceled { get; private set; }

        /// <summary>
        /// True once the operation has ended, whether it succeeded, faulted or was cancelled.
        /// </summary>
        public bool IsCompleted { get; private set; }

        public Exception Exception { get; private set; }
    }
}
