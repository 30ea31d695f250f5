using System;
using System.Windows.Forms;

namespace SolbeTec.Client.Helper
{
    /// <summary>
    /// A WPF window's handle as the owner of a WinForms dialog: Control.FromHandle knows only
    /// WinForms controls and gives null for it.
    /// </summary>
    internal class DialogOwner : IWin32Window
    {
        public DialogOwner(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }
    }
}
