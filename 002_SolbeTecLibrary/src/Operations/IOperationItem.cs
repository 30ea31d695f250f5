/*
 * Caption and detail text that operations report along with a progress percentage.
 */
namespace SolbeTec.Library.Operations
{
    #region IOperationItem


    public interface IOperationItem
    {
        string OperationCaption { get; set; }

        string OperationDetail { get; set; }
    }
    
    
    #endregion IOperationItem
}
