using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SolbeTec.Cryptography.Utilities
{
    public static class UncPath
    {
        private const string PREFIX = @"\\";
        private const string EXTENDED = @"\\?\";
        private const string EXTENDED_UNC = @"\\?\UNC\";
        private const string DEVICE = @"\\.\";

        [DllImport("shlwapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int UrlCreateFromPath(string path, StringBuilder url, ref int urlLength, int reserved);

        /// <summary>
        /// Returns the path unchanged. All file and directory access in CmsBroker passes through
        /// here.
        /// </summary>
        public static string Unc(this string path)
        {
            return path;
        }

        public static string NoUnc(this string path)
        {
            // EXTENDED_UNC is checked before EXTENDED because it starts with it. Example:
            // @"\\?\UNC\server\share" becomes @"\\server\share".
            if (path.StartsWith(EXTENDED_UNC, StringComparison.Ordinal))
            {
                return PREFIX + path.Substring(EXTENDED_UNC.Length);
            }

            if (path.StartsWith(EXTENDED, StringComparison.Ordinal))
            {
                return path.Substring(EXTENDED.Length);
            }

            if (path.StartsWith(DEVICE, StringComparison.Ordinal))
            {
                return path.Substring(DEVICE.Length);
            }

            return path;
        }

        // Create Uri without escaping special character '#'
        public static Uri UncUri(this string path)
        {
            // The extended UNC prefix is replaced by a plain "\\", the extended and device prefixes
            // of a local path are dropped. Example: @"\\?\UNC\server\share\a#b" becomes
            // @"\\server\share\a#b" and @"\\?\C:\a#b" becomes @"C:\a#b" before conversion.
            if (path.StartsWith(EXTENDED_UNC, StringComparison.Ordinal))
            {
                path = PREFIX + path.Substring(EXTENDED_UNC.Length);
            }
            else if (path.StartsWith(EXTENDED, StringComparison.Ordinal))
            {
                path = path.Substring(EXTENDED.Length);
            }
            else if (path.StartsWith(DEVICE, StringComparison.Ordinal))
            {
                path = path.Substring(DEVICE.Length);
            }

            // Make sure we have enough room.
            // The initial size 1 means the API will tell us how much space it needs.
            int length = 1;
            var stringBuilder = new StringBuilder(length);

            int hResult = UrlCreateFromPath(path, stringBuilder, ref length, 0);

            if (length == 0)
            {
                // Extra care: throws the exception corresponding to HResult
                Marshal.ThrowExceptionForHR(hResult);
            }

            // Now call it for real...
            stringBuilder.EnsureCapacity(length);
            hResult = UrlCreateFromPath(path, stringBuilder, ref length, 0);
            if (hResult < 0)
            {
                // Extra care: throws the exception corresponding to HResult
                Marshal.ThrowExceptionForHR(hResult);
            }

            // Fails if the returned text is not an absolute URI.
            return new Uri(stringBuilder.ToString(), UriKind.Absolute);
        }
    }
}
