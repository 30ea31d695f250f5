/*
 * Named offer that owns its DocumentInfoCollection, created once per instance and exposed
 * read-only. ZipOperation creates offers from archive folders and fills their Documents, and
 * OfferInfoCollection holds them observably.
 */
namespace SolbeTec.Library.Entities
{
    #region OfferInfo


    public class OfferInfo
    {
        #region Add-On Repository

        private readonly DocumentInfoCollection _documents = new DocumentInfoCollection();

        #endregion Add-On Repository

        #region Properties

        public DocumentInfoCollection Documents => _documents;

        public string Name { get; set; }

        #endregion
    }


    #endregion OfferInfo
    #region OfferInfoCollection


    public class OfferInfoCollection : System.Collections.ObjectModel.ObservableCollection<OfferInfo>
    {
    }


    #endregion OfferInfoCollection
}
