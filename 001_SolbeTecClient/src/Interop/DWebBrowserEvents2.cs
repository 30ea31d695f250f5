using System.Runtime.InteropServices;

namespace SolbeTec.Client.Interop
{
    /// <summary>
    /// The browser control's event interface, declared by hand with only the event this program
    /// handles. BeforeNavigate2 carries the body of a posted form in postData.
    /// </summary>
    [ComImport]
    [Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface DWebBrowserEvents2
    {
        [DispId(250)]
        void BeforeNavigate2([In, MarshalAs(UnmanagedType.IDispatch)] object pDisp, [In] ref object url, [In] ref object flags,
            [In] ref object targetFrameName, [In] ref object postData, [In] ref object headers, [In, Out] ref bool cancel);
    }

    public delegate void BeforeNavigate2EventHandler(object pDisp, ref object url, ref object flags,
        ref object targetFrameName, ref object postData, ref object headers, ref bool cancel);

    /// <summary>
    /// Receives the browser control's events through its connection point and hands
    /// BeforeNavigate2 on to one handler.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class DWebBrowserEvents2Sink : DWebBrowserEvents2
    {
        private readonly BeforeNavigate2EventHandler _beforeNavigate2;

        public DWebBrowserEvents2Sink(BeforeNavigate2EventHandler beforeNavigate2)
        {
            _beforeNavigate2 = beforeNavigate2;
        }

        public void BeforeNavigate2(object pDisp, ref object url, ref object flags, ref object targetFrameName,
            ref object postData, ref object headers, ref bool cancel)
        {
            _beforeNavigate2(pDisp, ref url, ref flags, ref targetFrameName, ref postData, ref headers, ref cancel);
        }
    }
}
