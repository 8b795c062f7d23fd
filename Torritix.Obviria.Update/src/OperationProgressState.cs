/*
 * Holds the mutable progress figures of one operation and copies them into an OperationProgress
 * snapshot. A writer opens a scope with Access, which takes the monitor on _AccessSync and sets
 * _IsAccessible; each property setter checks that flag before storing its value; disposing the
 * scope clears the flag and releases the monitor. ToOperationProgress takes the same monitor, so
 * it waits for an open scope to be disposed before copying the values. The operation's identity,
 * status flags and exception come from the caller; only the progress figures come from this
 * object.
 */
using System;

using Torritix.Obviria.FrameworkCore;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// Setters throw unless the caller holds an Access scope, so writers always update under the
    /// lock that ToOperationProgress reads with.
    /// </summary>
    internal sealed class OperationProgressState
    {
        ///////////////////////////////////////////////////////////////////////
        // FIELDS /////////////////////////////////////////////////////////////

        private bool _IsAccessible;
        /// <summary>
        /// Values are stored as given: no setter checks ranges, so CurrentItem may exceed TotalItem
        /// and either completion value may fall outside any range.
        /// </summary>
        private string _ItemName;
        private long _BytesDownloaded;
        private long _TotalBytesToDownload;
        private int _CurrentItem;
        private int _TotalItem;
        private ProgressStage _Stage;
        private float _StageCompletion;
        private float _Completion;

        /// <summary>
        /// Private, so only this class and its nested Accessor can lock on it; both the write scope
        /// and the snapshot use it.
        /// </summary>
        private readonly object _AccessSync = new object();

        ///////////////////////////////////////////////////////////////////////
        // PROPERTIES /////////////////////////////////////////////////////////

        public string ItemName
        {
            // Getters do not lock; a consistent snapshot needs ToOperationProgress.
            get { return _ItemName; }
            set 
            {
                // The flag is one plain field for all threads and is true only while some Access
                // scope is open; outside a scope every setter throws AccessDeniedException.
                if (!_IsAccessible)
                {
                    throw new AccessDeniedException();
                }

                _ItemName = value;
            }
        }

        public long BytesDownloaded
        {
            get { return _BytesDownloaded; }
            set 
            {
                if (!_IsAccessible)
                {
                    throw new AccessDeniedException();
                }

                // A long, so byte counts above the Int32 limit of about 2.1 GB still fit.
                _BytesDownloaded = value;
            }
        }

        public long TotalBytesToDownload
        {
            get { return _TotalBytesToDownload; }
            set 
            {
                if (!_IsAccessible)
                {
                    throw new AccessDeniedException();
                }

                _TotalBytesToDownload = value;
            }
        }

        public int CurrentItem
        {
            get { return _CurrentItem; }
            set 
            {
                if (!_IsAccessible)
                {
                    throw new AccessDeniedException();
                }

                // CurrentItem and TotalItem are ints and carry no relation to the byte counters.
                _CurrentItem = value;
            }
        }

        public int TotalItem
        {
            get { return _TotalItem; }
            set 
            {
                if (!_IsAccessible)
                {
                    throw new AccessDeniedException();
                }

                _TotalItem = value;
            }
        }

        public ProgressStage Stage
        {
            get { return _Stage; }
            set 
            {
                if (!_IsAccessible)
                {
                    throw new AccessDeniedException();
                }

                _Stage = value;
            }
        }

        public float StageCompletion
        {
            get { return _StageCompletion; }
            set 
            {
                if (!_IsAccessible)
                {
                    throw new AccessDeniedException();
                }

                _StageCompletion = value;
            }
        }

        public float Completion
        {
            get { return _Completion; }
            set 
            {
                if (!_IsAccessible)
                {
                    throw new AccessDeniedException();
                }

                _Completion = value;
            }
        }

        ///////////////////////////////////////////////////////////////////////
        // METHODS ////////////////////////////////////////////////////////////

        public IDisposable Access()
        {
             // Dispose the result on the same thread that created it, because it releases a
             // Monitor lock.
             return new Accessor(this);
        }

        public OperationProgress ToOperationProgress(Guid operationId, string owner, string invocationName,
                                                     bool isCancellationRequested, bool isFaulted, bool isCanceled, bool isCompleted, Exception exception)
        {
            // The lock is re-entrant, so this also works on a thread already inside an Access
            // scope.
            lock (_AccessSync)
            {
                // Each value is read through its getter while the monitor is held, and the
                // caller's status arguments and exception are passed through unchanged.
                return new OperationProgress(operationId, owner, invocationName, ItemName, BytesDownloaded, TotalBytesToDownload,
                                             CurrentItem, TotalItem, Stage, StageCompletion, Completion, 
                                             isCancellationRequested, isFaulted, isCanceled, isCompleted, exception);
            }
        }

        ///////////////////////////////////////////////////////////////////////
        // NESTED CLASSES /////////////////////////////////////////////////////

        private sealed class Accessor : IDisposable
        {
            ///////////////////////////////////////////////////////////////////////
            // FIELDS /////////////////////////////////////////////////////////////

            private readonly OperationProgressState _Owner;

            ///////////////////////////////////////////////////////////////////////
            // CONSTRUCTORS ///////////////////////////////////////////////////////

            public Accessor(OperationProgressState owner)
            {
                // Blocks until other writers and snapshot readers are done; the flag is set only
                // after the lock is held.
                System.Threading.Monitor.Enter(owner._AccessSync);
                // Nested Access calls on one thread re-enter the monitor, but the first Dispose
                // clears this flag, so setters in the outer scope throw after that.
                owner._IsAccessible = true;

                // Kept so Dispose can clear the flag and exit the same monitor it entered.
                _Owner = owner;
            }

            ///////////////////////////////////////////////////////////////////////
            // DISPOSE METHOD /////////////////////////////////////////////////////

            public void Dispose()
            {
                // The flag is cleared before the lock is released, so no other thread can see it
                // still set.
                _Owner._IsAccessible = false;
                // Monitor.Exit throws SynchronizationLockException when the calling thread does
                // not hold the monitor, which is why the scope must be disposed on the thread that
                // opened it.
                System.Threading.Monitor.Exit(_Owner._AccessSync);
            }
        }

    }
}
