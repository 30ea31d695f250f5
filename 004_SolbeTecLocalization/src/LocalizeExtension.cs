/*
 * A XAML markup extension that turns a key and an optional default into a binding on a new
 * LocalizationData's Value. The bound property then refreshes by itself when the language changes.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace SolbeTec.Localization
{
    public class LocalizeExtension : MarkupExtension
    {
        private string _key;

        /// <summary>
        /// ConstructorArgument lets XAML serialization map this property back to the matching
        /// constructor parameter.
        /// </summary>
        [ConstructorArgument("key")]
        public string Key
        {
            get { return this._key; }
            set { this._key = value; }
        }

        private string _defaultValue;

        [ConstructorArgument("defaultValue")]
        public string DefaultValue
        {
            get { return this._defaultValue; }
            set { this._defaultValue = value; }
        }

        public LocalizeExtension() : this(null, null) { }

        public LocalizeExtension(string key) : this(key, null) { }

        public LocalizeExtension(string key, string defaultValue)
        {
            this._key = key;
            this._defaultValue = defaultValue;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Each use makes its own LocalizationData as the source, and the Binding's
            // ProvideValue returns the expression the target property receives.
            return
               new Binding("Value")
               {
                   Source = new LocalizationData(_key, _defaultValue),
               }.ProvideValue(serviceProvider);
        }
    }
}
