/*
 * Returns the text between the first cell tag that matches this exact class and colspan markup and
 * the next closing td tag, unchanged, markup and entities included, or an empty string when either
 * marker is missing.
 */
using System;

namespace SolbeTec.Client.Helper
{
    internal static class OverviewPageParser
    {
        internal static string TryParseTenderTitle(string pageSourceCode)
        {
            var result = string.Empty;

            var titlePrefix = "<td class=\"h5\" colspan=\"4\">";

            var titleStartIndex = pageSourceCode.IndexOf(titlePrefix, 0, StringComparison.Ordinal);
            if (titleStartIndex != -1)
            {
                var titleEndIndex = pageSourceCode.IndexOf("</td>", titleStartIndex, StringComparison.Ordinal);
                if (titleEndIndex != -1)
                {
                    result = pageSourceCode.Substring(titleStartIndex + titlePrefix.Length, titleEndIndex - titleStartIndex - titlePrefix.Length);
                }
            }

            return result;
        }
    }
}
