/*
 * Sort orders the items in place with the default comparer for T, then raises one Reset
 * notification so bound views reload the whole list.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace SolbeTec.Library.Collections
{
    #region SortableObservableCollection<T>


    public class SortableObservableCollection<T> : ObservableCollection<T>
    {
        public void Sort()
        {
            if (Items is System.Collections.Generic.List<T> list)
            {
                list.Sort();
                // The items are reordered directly in the backing list, so no per-item events are
                // raised. A single Reset tells listeners that everything may have moved.
                var eventArg = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
                OnCollectionChanged(eventArg);
            }
        }
    }


    #endregion SortableObservableCollection<T>
}
