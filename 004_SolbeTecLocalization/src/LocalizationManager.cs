/*
 * Holds the process-wide localization state: a lazily created singleton, a pluggable provider, and
 * the current language, stored as the calling thread's CurrentUICulture. Setting a different
 * culture instance raises LanguageChanged, which LanguageChangedEventManager forwards to
 * LocalizationData objects. Localize looks a key up through the provider and falls back to a
 * default or a marker string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using SolbeTec.Localization.Interfaces;

namespace SolbeTec.Localization
{
    public class LocalizationManager
    {
        /// <summary>
        /// The nested static class delays building the instance until Instance is first read.
        /// </summary>
        private static class LazyInstance
        {
            internal static readonly LocalizationManager instance = new LocalizationManager();
        }

        public event EventHandler LanguageChanged;

        public CultureInfo CurrentLanguage
        {
            get => Thread.CurrentThread.CurrentUICulture;
            set
            {
                // The comparison is by reference, so assigning an equal but distinct CultureInfo
                // still switches and raises the event.
                if (!ReferenceEquals(value, Thread.CurrentThread.CurrentUICulture))
                {
                    Thread.CurrentThread.CurrentUICulture = value;
                    this.OnLanguageChanged();
                }
            }
        }

        public IEnumerable<CultureInfo> Languages
        {
            // With no provider set, callers get an empty sequence instead of null.
            get { return LocalizationProvider != null ? LocalizationProvider.Languages : Enumerable.Empty<CultureInfo>(); }
        }

        public static LocalizationManager Instance => LazyInstance.instance;

        public ILocalizationProvider LocalizationProvider { get; set; }

        private void OnLanguageChanged()
        {
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }

        public object Localize(string key, string defaultValue)
        {
            if (LocalizationProvider != null)
            {
                object localizedObject = LocalizationProvider.Localize(key);
                if (localizedObject != null)
                {
                    return localizedObject;
                }
            }

            // For example, if key Title gets no provider result and no default, the method returns
            // !Title!, so a missing entry shows up on screen.
            if (string.IsNullOrEmpty(defaultValue))
            {
                return String.Format("!{0}!", key);
            }

            return defaultValue;
        }
    }
}
