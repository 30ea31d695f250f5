/*
 * Mutable caption and detail text that DecryptOperation rewrites before progress reports, passing
 * the same instance every time rather than a new one per document.
 */
namespace SolbeTec.Library.Operations
{
    #region DecryptOperationInfo


    public class DecryptOperationInfo : IOperationItem
    {
        #region Add-On-Repository

        private string _operationCaption;
        private string _operationDetail;

        #endregion Add-On-Repository


        public string OperationCaption
        {
            get => _operationCaption;
            set => _operationCaption = value;
        }

        public string OperationDetail
        {
            get => _operationDetail;
            set => _operationDetail = value;
        }
    }


    #endregion DecryptOperationInfo
}
