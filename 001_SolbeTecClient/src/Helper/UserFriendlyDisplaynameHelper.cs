/*
 * Extension method that rebuilds a path segment by segment, keeping the first segment as written
 * and replacing each later one with the DisplayName of a CGPidl built from the real path up to
 * that segment. If any step throws, the input path comes back unchanged.
 */
using System;
using System.IO;
using System.Text;
using SolbeTec.Client.Interop;

namespace SolbeTec.Client.Helper
{
    public static class UserFriendlyDisplaynameHelper
    {
        public static string Get(this string path)
        {
            try
            {
                var pathParts = path.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
                var realPath = new StringBuilder();
                var displayPath = new StringBuilder();
                // For C:\Users\x the parts are C:, Users and x, and C: stays as typed.
                realPath.Append(pathParts[0]);
                displayPath.Append(pathParts[0]);
                for (var index = 1; index < pathParts.Length; index++)
                {
                    realPath.Append(Path.DirectorySeparatorChar);
                    displayPath.Append(Path.DirectorySeparatorChar);
                    realPath.Append(pathParts[index]);
                    // Each segment's display name is resolved from the real path up to it.
                    using (var item = new CGPidl(realPath.ToString()))
                    {
                        displayPath.Append(item.DisplayName);
                    }
                }
                return displayPath.ToString();
            }
            catch
            {
                // A null path throws inside the try and so comes back as null.
                return path;
            }
        }
    }
}
