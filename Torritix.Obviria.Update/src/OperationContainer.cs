/*
 * Tracks update operations by id and lets callers run one at a time, query the current one, and
 * fetch the results of any still held. Start records the operation as current and, once its task
 * finishes, schedules removal of its entry one interval later. Every read and write of the
 * dictionary and the current id happens under one lock, including that delayed removal. After
 * removal the current id still names the removed entry, so lookups through it fail until the next
 * Start.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Torritix.Obviria.Update.Operations;

namespace Torritix.Obviria.Update
{
    internal sealed class OperationContainer
    {
        ///////////////////////////////////////////////////////////////////////
        // FIELDS /////////////////////////////////////////////////////////////

        private static readonly TimeSpan RESULT_EXPIRATION_INTERVAL = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Holds each started operation until its delayed removal, so entries of earlier operations
        /// can sit beside the current one for up to the expiry interval.
        /// </summary>
        private readonly Dictionary<Guid, Operation> _GuidToOperation;
        /// <summary>
        /// Id of the most recently started operation; never cleared, so it can outlive its
        /// dictionary entry.
        /// </summary>
        private Guid _CurrentOperationId;

        private readonly object _AccessSync = new object();

        ///////////////////////////////////////////////////////////////////////
        // CONSTRUCTOR ////////////////////////////////////////////////////////

        public OperationContainer()
        {
            _GuidToOperation = new Dictionary<Guid, Operation>();
        }

        ///////////////////////////////////////////////////////////////////////
        // METHODS ////////////////////////////////////////////////////////////

        public Guid Start(Operation operation)
        {
            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }

            lock (_AccessSync)
            {
                Operation currentOperation;
                // Only a still-running current operation blocks a new start; a completed one, or
                // one whose entry has expired, does not.
                if (_GuidToOperation.TryGetValue(_CurrentOperationId, out currentOperation) && !currentOperation.IsCompleted)
                {
                    throw new InvalidOperationException("Unable to start an operation because another one is in progress");
                }

                Guid newOperationId = operation.Id;

                // The removal timer starts when the operation's task finishes, whatever its
                // outcome, so a result stays queryable for one interval after completion.
                operation.Start().ContinueWith(task => 
                {
                  // We need to keep the result of an operation for some time after its completion until client's aren't aware of it
                  // Clean up the results asynchronously after RESULT_EXPIRATION_INTERVAL
                  Task.Delay(RESULT_EXPIRATION_INTERVAL).ContinueWith(delayTask =>
                  {
                      // The delayed removal runs on another thread, so it takes the same lock as
                      // the public members.
                      lock (_AccessSync)
                      {
                          _GuidToOperation.Remove(newOperationId);
                      }
                  });
                }, TaskContinuationOptions.ExecuteSynchronously);

                // Dictionary.Add throws if an entry with the same id is still held.
                _GuidToOperation.Add(_CurrentOperationId = newOperationId, operation);
            }

            return operation.Id;
        }

        public OperationProgress GetProgress()
        {
            lock (_AccessSync)
            {
                Guid operationId = _CurrentOperationId;

                Operation operation;
                // Fails once the current entry has expired after completion.
                if (!_GuidToOperation.TryGetValue(operationId, out operation))
                {
                    throw new InvalidOperationException(string.Format("Operation {0} was either not started or completed and the result had been expired", operationId));
                }

                return operation.GetProgress();
            }
        }

        public OperationRequest GetRequest()
        {
            lock (_AccessSync)
            {
                Guid operationId = _CurrentOperationId;

                Operation operation;
                if (!_GuidToOperation.TryGetValue(operationId, out operation))
                {
                    throw new InvalidOperationException(string.Format("Operation {0} was either not started or completed and the result had been expired", operationId));
                }

                return operation.OperationRequest;
            }
        }

        /// <summary>
        /// Unlike the other queries, this takes an explicit id, so the result of an earlier
        /// operation can still be read until its entry expires one interval after completion.
        /// </summary>
        public OperationResult GetResult(Guid operationId)
        {
            lock (_AccessSync)
            {
                Operation operation;
                if (!_GuidToOperation.TryGetValue(operationId, out operation))
                {
                    throw new InvalidOperationException(string.Format("Operation {0} was either not started or completed and the result had been expired", operationId));
                }

                return operation.Result;
            }
        }

        public void Cancel(string applicationName)
        {
            lock (_AccessSync)
            {
                Operation operation;
                // With no held current operation the call does nothing; a held one, even a
                // completed one, is cancelled only for the client whose application name started
                // it.
                if (_GuidToOperation.TryGetValue(_CurrentOperationId, out operation))
                {
                    if (operation.ApplicationName != applicationName)
                    {
                        throw new InvalidOperationException("Unable to cancel the operation because it was started by different client");
                    }

                    operation.Cancel();
                }
            }
        }

        ///////////////////////////////////////////////////////////////////////
        // PROPERTIES /////////////////////////////////////////////////////////

        public bool? IsCompleted
        {
            get
            {
                lock (_AccessSync)
                {
                    Operation operation;
                    // Null means no current operation is held, which differs from false for one
                    // still running.
                    return _GuidToOperation.TryGetValue(_CurrentOperationId, out operation) ? new Nullable<bool>(operation.IsCompleted) : null;
                }
            }
        }

        public bool? IsRebootRequired
        {
            get
            {
                lock (_AccessSync)
                {
                    Operation operation;
                    ApplyOperationResult result;
                    // Yields a value only for an operation that completed without fault or
                    // cancellation and whose result is an ApplyOperationResult; any other case
                    // gives null.
                    return _GuidToOperation.TryGetValue(_CurrentOperationId, out operation)
                        && operation.IsCompleted 
                        && !operation.IsFaulted
                        && !operation.IsCanceled 
                        && (result = operation.Result as ApplyOperationResult) != null 
                        ? new Nullable<bool>(result.IsRebootRequired) 
                        : null;
                }
            }
        }
    }
}
