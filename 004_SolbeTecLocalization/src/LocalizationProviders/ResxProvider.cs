/*
 * Supplies strings from an assembly's embedded resources through a ResourceManager. It also
 * reports which cultures have satellite folders next to that assembly. Instances come only from
 * Create. Its constructor builds the ResourceManager and scans the assembly's directory once, so
 * Languages does not change after construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using SolbeTec.Localization.Interfaces;

namespace SolbeTec.Localization.LocalizationProviders
{
    public class ResxProvider : ILocalizationProvider
    {
        private readonly Assembly _assembly;
        private readonly ResourceManager _resourceManager;

        private readonly List<CultureInfo> _languages = new List<CultureInfo>();
        public IEnumerable<CultureInfo> Languages => _languages;

        private ResxProvider(string baseName, Assembly assembly)
        {
            this._assembly = assembly;
            this._resourceManager = new ResourceManager(baseName, assembly);

            ReadAvailableLanguages();
        }

        public static ResxProvider Create(string baseName, Assembly assembly)
        {
            return new ResxProvider(baseName, assembly);
        }

        public object Localize(string key)
        {
            // GetString resolves through the current UI culture with the normal resource fallback
            // and returns null for an unknown key, which lets LocalizationManager apply its
            // default.
            return this._resourceManager.GetString(key);
        }

        private void ReadAvailableLanguages()
        {
            // Compare with all ensures we only consider languages supported by .Net
            // Anyway, the ResourceManager would fallback to the default language
            // when spefifying an unknown language
            IList<string> installedLanguageNames = GetInstalledCultureInfoNames();

            List<CultureInfo> culturesThatExistInAssembly = new List<CultureInfo>();
            // Each subdirectory of the assembly's folder is treated as a possible satellite folder
            // named after a culture.
            var existingCultures = Directory.GetDirectories(Path.GetDirectoryName(_assembly.Location) ?? string.Empty);
            foreach (var existingCulture in existingCultures)
            {
                // An exception on one folder skips only that folder and the scan goes on.
                try
                {
                    string directoryName = Path.GetFileName(existingCulture);

                    // Only folder names equal to a known culture name are kept; for example, a
                    // folder named de passes, while one named logs is ignored.
                    if (installedLanguageNames.Contains(directoryName))
                    {
                        CultureInfo existingCultureInfo = CultureInfo.GetCultureInfo(directoryName);
                        culturesThatExistInAssembly.Add(existingCultureInfo);
                    }
                }
                catch (Exception)
                {
                }
            }

            // If nothing matched, the list keeps its earlier contents, which is empty at
            // construction.
            if (culturesThatExistInAssembly.Count > 0)
            {
                _languages.Clear();
                _languages.AddRange(culturesThatExistInAssembly);
            }
        }

        private static IList<string> GetInstalledCultureInfoNames()
        {
            // Gathers every culture name .NET knows so that folder names can be checked against
            // them.
            IList<string> installedLanguageNames = new List<string>();

            foreach (CultureInfo cultureInfo in CultureInfo.GetCultures(CultureTypes.AllCultures))
            {
                installedLanguageNames.Add(cultureInfo.Name);
            }

            return installedLanguageNames;
        }
    }
}
