/*
 * Holds one shared table of LocalizationData entries keyed by name, built lazily by the nested
 * class's static constructor on first access to Instance. Add registers a name with an optional
 * default, and the indexer returns an entry's Value as a string, adding an entry for a name it has
 * not seen before.
 */
using System.Collections.Generic;
using SolbeTec.Localization;

namespace SolbeTec.Client.Helper
{
    public class CodeBehindLanguageManager
    {
        #region Singleton

        public static CodeBehindLanguageManager Instance
        {
            get { return LazyInstance.instance; }
        }

        private class LazyInstance
        {
            static LazyInstance()
            {
                instance = new CodeBehindLanguageManager();
            }

            internal static readonly CodeBehindLanguageManager instance;
        }

        private CodeBehindLanguageManager()
        {
        }

        #endregion

        #region Members

        private readonly Dictionary<string, LocalizationData>
            _dictionary = new Dictionary<string, LocalizationData>();

        #endregion

        public void Add(string name)
        {
            Add(name, null);
        }

        /// <summary>
        /// A name is registered only once, so when both dialog factories add the same key, the
        /// default of whichever adds it first is kept.
        /// </summary>
        public void Add(string name, string defaultvalue)
        {
            lock (_dictionary)
            {
                if (!_dictionary.ContainsKey(name))
                {
                    var data = new LocalizationData(name, defaultvalue);
                    _dictionary.Add(name, data);
                }
            }
        }

        public string this[string name]
        {
            get
            {
                if (_dictionary.ContainsKey(name))
                    return _dictionary[name].Value.ToString();
                var data = new LocalizationData(name);
                _dictionary.Add(name, data);
                return _dictionary[name].Value.ToString();
            }
        }
    }
}
