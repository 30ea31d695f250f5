using System.ComponentModel;

namespace SolbeTec.Library.Operations
{
    #region ItemProgressChangedEventArgs<T>


    /// <summary>
    /// Progress event that also carries the item the progress refers to.
    /// </summary>
    public class ItemProgressChangedEventArgs<T> : ProgressChangedEventArgs
        where T : class
    {
        /// <summary>
        /// Settable only from derived classes, so a raised event's item cannot be swapped by a
        /// handler.
        /// </summary>
        public T Item { get; protected set; }


        /// <summary>
        /// Initializes a new instance of the <see cref="ItemProgressChangedEventArgs{T}"/> class.
        /// </summary>
        public ItemProgressChangedEventArgs()
            : base(0, null)
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="ItemProgressChangedEventArgs{T}"/> class.
        /// </summary>
        public ItemProgressChangedEventArgs(int progressPercentage, object userState)
            : base(progressPercentage, userState)
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="ItemProgressChangedEventArgs{T}"/> class.
        /// </summary>
        public ItemProgressChangedEventArgs(T item, int progressPercentage, object userState)
            : base(progressPercentage, userState)
        {
            Item = item;
        }
    }


    #endregion ItemProgressChangedEventArgs<T>
}
