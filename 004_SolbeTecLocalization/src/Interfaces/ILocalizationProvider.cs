/*
 * Contract for a localization source: look up one key and list supported cultures.
 */
using System.Collections.Generic;
using System.Globalization;

namespace SolbeTec.Localization.Interfaces
{
    public interface ILocalizationProvider
    {
        object Localize(string key);

        IEnumerable<CultureInfo> Languages { get; }
    }
}
