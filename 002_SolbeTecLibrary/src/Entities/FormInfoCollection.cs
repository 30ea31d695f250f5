/*
 * Observable list of forms whose Sort orders them by type, then title.
 */
using SolbeTec.Library.Collections;

namespace SolbeTec.Library.Entities
{
    #region FormInfoCollection


    public class FormInfoCollection : SortableObservableCollection<FormInfo>
    {
    }


    #endregion FormInfoCollection
}
