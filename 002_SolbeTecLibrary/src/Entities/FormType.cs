/*
 * Form kinds whose numeric values set the order in which FormInfo sorts them.
 */
namespace SolbeTec.Library.Entities
{
    #region FormType


    public enum FormType
    {
        Unknown = 0,

        StartPage = 100,
        Overview = 200,
        Report = 800,
        Help = 900
    }


    #endregion FormType
}
