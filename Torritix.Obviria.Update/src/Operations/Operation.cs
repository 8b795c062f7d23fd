using System;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// Work that runs in the background once started, reports progress through its
    /// OperationProgressState and leaves a result; cancellation is cooperative through the token
    /// given to Execute.
    /// </summary>
    internal abstract class Operation
    {
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private Task _task;

        protected Operation(string applicationName, OperationRequest operationRequest)
        {
            Id = Guid.NewGuid();
            ApplicationName = applicationName;
            OperationRequest = operationRequest;
            ProgressState = new OperationProgressState();
        }

        public Guid Id { get; private set; }

        /// <summary>
        /// The application that started the operation; only it may cancel it.
        /// </summary>
        public string ApplicationName { get; private set; }

        public OperationRequest OperationRequest { get; private set; }

        /// <summary>
        /// Set when Execute returns; null while running and after a fault or cancellation.
        /// </summary>
        public OperationResult Result { get; private set; }

        public bool IsCompleted
        {
            get { return _task != null && _task.IsCompleted; }
        }

        public bool IsFaulted
        {
            get { return _task != null && _task.IsFaulted; }
        }

        public bool IsCanceled
        {
            get { return _task != null && _task.IsCanceled; }
        }

        protected OperationProgressState ProgressState { get; private set; }

        public Task Start()
        {
            _task = Task.Run(() => { Result = Execute(_cancellation.Token); }, _cancellation.Token);
            return _task;
        }

        public void Cancel()
        {
            _cancellation.Cancel();
        }

        public OperationProgress GetProgress()
        {
            Task task = _task;
            return ProgressState.ToOperationProgress(Id, ApplicationName, OperationRequest.InvocationName, _cancellation.IsCancellationRequested,
                                                     IsFaulted, IsCanceled, IsCompleted, task?.Exception);
        }

        /// <summary>
        /// Starts a stage of the progress: its item, and its place among the items of the stage.
        /// </summary>
        protected void SetStage(ProgressStage stage, float completion, string itemName, int currentItem = 0, int totalItem = 0)
        {
            using (ProgressState.Access())
            {
                ProgressState.Stage = stage;
                ProgressState.StageCompletion = 0f;
                ProgressState.Completion = completion;
                ProgressState.ItemName = itemName;
                ProgressState.CurrentItem = currentItem;
                ProgressState.TotalItem = totalItem;
            }
        }

        /// <summary>
        /// Does the work; throws OperationCanceledException for the token when cancelled.
        /// </summary>
        protected abstract OperationResult Execute(CancellationToken cancellationToken);
    }
}
