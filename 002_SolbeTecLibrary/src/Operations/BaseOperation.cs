/*
 * Runs one asynchronous task per unique task ID on a worker thread. Progress and completion are
 * reported back through the synchronization context that was current when ExecuteAsync was called.
 * ExecuteAsync records an AsyncOperation in a shared, locked dictionary and passes it to the
 * derived class's ExecuteInternal, which calls ProgressMethod and then CompletionMethod. Those
 * post to the delegates built by InitializeDelegates, which raise ProgressChanged and Completed.
 * CancelAsync and a non-cancelled completion each remove the task's entry, and TaskCancelled
 * treats a missing entry as cancelled.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace SolbeTec.Library.Operations
{
    public abstract class BaseOperation<T> where T : class, IOperationItem
    {

        // this is just a dictionary of taskID -> 'asyncOp' mappings
        readonly HybridDictionary _userStateToLifetime = new HybridDictionary();

        public BaseOperation()
        {
            // Runs in the base constructor, so the marshaling delegates exist before any task
            // starts; an override runs before the derived constructor's body.
            InitializeDelegates();
        }

        public void CancelAsync(object taskId)
        {
            AsyncOperation asyncOp;
            lock (_userStateToLifetime.SyncRoot)
            {
                asyncOp = _userStateToLifetime[taskId] as AsyncOperation;
            }
            // Cancelling only drops the entry, and the running task goes on unless it polls
            // TaskCancelled; an unknown ID does nothing.
            if (asyncOp != null)
            {
                lock (_userStateToLifetime.SyncRoot)
                {
                    _userStateToLifetime.Remove(taskId);
                }
            }
        }


        /// <summary>
        /// Execute asynchronous operation.
        /// </summary>
        /// <param name="taskId">Definition of the asynchronous task</param>
        public void ExecuteAsync(object taskId)
        {
            // create a new AsyncOperation and keep a record of it in this._userStateToLifetime dictionary
            AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(taskId);
            // A duplicate ID throws here, on the caller's thread, before any work is queued.
            lock (_userStateToLifetime.SyncRoot)
            {
                if (_userStateToLifetime.Contains(taskId))
                    throw new ArgumentException("Task ID parameter must be unique", "taskId");
                _userStateToLifetime[taskId] = asyncOp;
            }

            var del = new Action<AsyncOperation>(ExecuteInternal);
            // Queues ExecuteInternal on a thread pool thread without a callback, so results come
            // back only through the events.
            del.BeginInvoke(asyncOp, null, null);
        }

        protected abstract void ExecuteInternal(AsyncOperation asyncOp);


        // if the user's completion delegate is not null we call it
        public event EventHandler<AsyncCompletedEventArgs> Completed;



        // if the user's progresschanged delegate is not null we call it
        public event EventHandler<ItemProgressChangedEventArgs<T>> ProgressChanged;

        // used to marshal callbacks back into a calling thread
        SendOrPostCallback _completed;
        SendOrPostCallback _progressChanged;

        protected bool TaskCancelled(object taskId)
        {
            lock (_userStateToLifetime.SyncRoot)
            {
                // True once the entry is gone, whether through CancelAsync or an earlier
                // completion.
                return (_userStateToLifetime[taskId] == null);
            }
        }

        protected void ProgressMethod(T item, int progressPercentage, AsyncOperation asyncOp)
        {
            var eventArgs =
                new ItemProgressChangedEventArgs<T>(item, progressPercentage, asyncOp.UserSuppliedState);
            // Post is asynchronous, so handlers read the item when the callback runs and may see
            // values set after this call.
            asyncOp.Post(_progressChanged, eventArgs);
        }

        protected void CompletionMethod(Exception exception, bool cancelled, AsyncOperation asyncOp)
        {
            // A cancelled completion leaves the dictionary alone; cancelled tasks are removed in
            // CancelAsync.
            if (!cancelled)
            {
                lock (_userStateToLifetime.SyncRoot)
                {
                    _userStateToLifetime.Remove(asyncOp.UserSuppliedState);
                }
            }

            var eventArgs =
                new AsyncCompletedEventArgs(exception, cancelled, asyncOp.UserSuppliedState);
            // PostOperationCompleted ends the AsyncOperation, so no further Post on it may follow.
            asyncOp.PostOperationCompleted(_completed, eventArgs);
        }

        protected virtual void InitializeDelegates()
        {
            _completed = state => OnCompleted(state as AsyncCompletedEventArgs);
            _progressChanged = state => OnProgressChanged(state as ItemProgressChangedEventArgs<T>);
        }

        protected void OnCompleted(AsyncCompletedEventArgs e)
        {
            // Copying the field first stops an unsubscribe between the check and the call from
            // causing a null call.
            var handler = Completed;
            if (handler != null) handler(this, e);
        }

        protected void OnProgressChanged(ItemProgressChangedEventArgs<T> e)
        {
            var handler = ProgressChanged;
            if (handler != null) handler(this, e);
        }

    }
}
