/*
 * Sorts items by a string key in natural order: every digit run in every key is zero-padded to the
 * longest run found, then the keys compare as plain strings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolbeTec.Client
{
    /// <summary>
    /// https://stackoverflow.com/questions/248603/natural-sort-order-in-c-sharp/
    /// </summary>
    internal static class EnumerableExtensions
    {
        public static IOrderedEnumerable<T> OrderByAlphaNumeric<T>(this IEnumerable<T> source, System.Func<T, string> selector)
        {
            var items = source as T[] ?? source.ToArray();
            // If no key holds a digit, Max over the empty nullable sequence gives null, so max
            // becomes 0.
            int max = items.SelectMany(i => Regex.Matches(selector(i), @"\d+").Cast<Match>().Select(m => (int?) m.Value.Length)).Max() ?? 0;

            // Example: with "Offer 2" and "Offer 10", max is 2, so the keys become "Offer 02" and
            // "Offer 10", and 2 sorts first.
            return items.OrderBy(i => Regex.Replace(selector(i), @"\d+", m => m.Value.PadLeft(max, '0')));
        }
    }
}
