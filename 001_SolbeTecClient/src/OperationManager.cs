/*
 * Runs one asynchronous operation at a time and ties its progress and completion events to UI
 * callbacks. ShowMethod is called when an operation starts, UpdateMethod on each progress change
 * and HideMethod on completion. These three are called without a null check, so they are expected
 * to be set before any operation runs. The optional update and complete delegates for each call
 * are kept in object fields, because the class is not generic, and are cast back to their types by
 * the generic event handlers.
 */
using SolbeTec.Library.Operations;
using SolbeTec.Client.Helper;
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace SolbeTec.Client
{
    public sealed class OperationManager
    {
        #region Fields

        /// <summary>
        /// The running operation, kept so that the completion handler can unsubscribe from it.
        /// </summary>
        private object _operation;

        private object _complete;
        private object _update;

        #endregion Fields

        #region Singleton

        internal static OperationManager Instance => LazyInstance.instance;

        private OperationManager()
        { }

        [DebuggerStepThrough]
        private sealed class LazyInstance
        {
            #region Static fields

            internal static readonly OperationManager instance = new OperationManager();

            #endregion Static fields
        }

        #endregion Singleton

        #region Properties

        public bool IsOperationRunning { get; private set; }

        public Action ShowMethod { get; set; }

        public Action HideMethod { get; set; }

        public Action<string,string,int> UpdateMethod { get; set; }

        #endregion Properties

        #region Public methods

        public void ExecuteOperation<T>(BaseOperation<T> operation) where T : class, IOperationItem
        {
            ExecuteOperation(operation, null, null);
        }

        public void ExecuteOperation<T>(BaseOperation<T> operation, Action<T> update) where T : class, IOperationItem
        {
            ExecuteOperation(operation, update, null);
        }

        public void ExecuteOperation<T>(BaseOperation<T> operation, Action<bool> complete) where T : class, IOperationItem
        {
            ExecuteOperation(operation, null, complete);
        }

        /// <summary>
        /// Throws if an operation is already running. The delegates and the running flag are stored
        /// before the handlers are attached and the operation starts, so events raised during the
        /// run find them set.
        /// </summary>
        public void ExecuteOperation<T>(BaseOperation<T> operation, Action<T> update, Action<bool> complete) where T : class, IOperationItem
        {
            if (IsOperationRunning == true)
            {
                // es darf nur eine Operation zeitgleich laufen
                throw new InvalidOperationException("There is already an operation running.");
            }

            _complete = complete;
            _update = update;
            
            IsOperationRunning = true;

            // The handlers are generic method instances for the same T, so the completion handler
            // can detach exactly these delegates.
            operation.Completed += operation_Completed<T>;
            operation.ProgressChanged += operation_ProgressChanged<T>;

            _operation = operation;
            operation.ExecuteAsync(1);

            ShowMethod();
        }

        private void operation_ProgressChanged<T>(object sender, ItemProgressChangedEventArgs<T> e) where T : class, IOperationItem
        {
            // Passes the current item's caption and detail text and the percentage to the UI, then
            // to the caller's update delegate if one was given.
            UpdateMethod(e.Item.OperationCaption, e.Item.OperationDetail, e.ProgressPercentage);
            if (_update != null)
            {
                (_update as Action<T>)(e.Item);
            }
        }

        /// <summary>
        /// Unsubscribes, hides the UI and clears the running flag before calling the complete
        /// delegate, so that the delegate can start the next operation itself. MainManager's
        /// callbacks rely on this.
        /// </summary>
        private void operation_Completed<T>(object sender, AsyncCompletedEventArgs e) where T : class, IOperationItem
        {
            BaseOperation<T> ops = _operation as BaseOperation<T>;
            ops.Completed -= operation_Completed<T>;
            ops.ProgressChanged -= operation_ProgressChanged<T>;

            HideMethod();

            IsOperationRunning = false;

            if (e.Error != null)
            {
                MessageBoxFactory.ShowWarningBox("Warnung", string.Format("{0}: {1}", e.Error.GetType().FullName, e.Error.Message));
            }

            if (_complete != null)
            {
                var action = _complete as Action<bool>; 
                // The delegate receives true when the operation ended with an error, after the
                // warning box has been shown.
                action(e.Error != null);
            }
        }

        #endregion Public methods
    }
}
