using System;
using System.Runtime.InteropServices;

namespace SolbeTec.Client.Interop
{
    /// <summary>
    /// A shell item id list for one path. DisplayName is the name the shell shows for that item,
    /// and Dispose frees the list. Creating one throws when the shell does not know the path.
    /// </summary>
    public sealed class CGPidl : IDisposable
    {
        private const int SIGDN_NORMALDISPLAY = 0;

        private IntPtr _pidl;

        [DllImport("shell32.dll", EntryPoint = "ILCreateFromPathW", CharSet = CharSet.Unicode)]
        private static extern IntPtr ILCreateFromPath(string pszPath);

        [DllImport("shell32.dll")]
        private static extern void ILFree(IntPtr pidl);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetNameFromIDList(IntPtr pidl, int sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);

        public CGPidl(string path)
        {
            _pidl = ILCreateFromPath(path);
            if (_pidl == IntPtr.Zero)
            {
                throw new ArgumentException("The shell knows no item for this path.", nameof(path));
            }
        }

        public string DisplayName
        {
            get
            {
                Marshal.ThrowExceptionForHR(SHGetNameFromIDList(_pidl, SIGDN_NORMALDISPLAY, out string name));
                return name;
            }
        }

        public void Dispose()
        {
            if (_pidl != IntPtr.Zero)
            {
                ILFree(_pidl);
                _pidl = IntPtr.Zero;
            }
        }
    }
}
