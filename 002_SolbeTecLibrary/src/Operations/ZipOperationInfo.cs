namespace SolbeTec.Library.Operations
{
    #region ZipOperationInfo


    /// <summary>
    /// Status text shown while unpacking: a fixed caption and the entry currently being processed.
    /// </summary>
    public class ZipOperationInfo : IOperationItem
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


    #endregion ZipOperationInfo
}
