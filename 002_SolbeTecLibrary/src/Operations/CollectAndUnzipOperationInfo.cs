/*
 * Caption and detail text posted as progress by the collect-and-unzip operation.
 */
namespace SolbeTec.Library.Operations
{
    public class CollectAndUnzipOperationInfo : IOperationItem
    {
        public string OperationCaption { get; set; }

        public string OperationDetail { get; set; }

    }
}
