using System;
using System.IO;
using System.Text;
using SolbeTec.Client.Interop;

namespace SolbeTec.Client.Helper
{
    /// <summary>
    /// Builds a display path by replacing each segment after the first with its shell display name.
    /// </summary>
    public static class UserFriendlyDisplaynameHelper
    {
        public static string Get(this string path)
        {
            try
            {
                // The first segment, such as a drive part like "C:", is kept as typed.
                var pathParts = path.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
                var sb1 = new StringBuilder();
                var sb2 = new StringBuilder();
                sb1.Append(pathParts[0]);
                sb2.Append(pathParts[0]);
                for (var index = 1; index < pathParts.Length; index++)
                {
                    sb1.Append(Path.DirectorySeparatorChar);
                    sb2.Append(Path.DirectorySeparatorChar);
                    sb1.Append(pathParts[index]);
                    // sb1 accumulates the real path so each segment's display name is resolved
                    // from its full prefix.
                    using (var item = new CGPidl(sb1.ToString()))
                    {
                        sb2.Append(item.DisplayName);
                    }
                }
                return sb2.ToString();
            }
            catch
            {
                // Any failure, including a null path, returns the input unchanged.
                return path;
            }
        }
    }
}
