/*
 * Serves as a binding source whose Value gives the localized text for one key. It raises
 * PropertyChanged for Value whenever the language changes. The constructor registers the object as
 * a weak listener on the singleton LocalizationManager. ReceiveWeakEvent accepts only this manager
 * type's deliveries and turns them into the change notification. Dispose unregisters the listener.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace SolbeTec.Localization
{
    public class LocalizationData : IDisposable, INotifyPropertyChanged, IWeakEventListener
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private readonly string _key;
        private readonly string _defaultValue;

        public object Value
        {
            // The lookup runs on every read, so after a change notification the getter returns the
            // string for the new culture.
            get { return LocalizationManager.Instance.Localize(_key, _defaultValue); }
        }

        public LocalizationData(string key) : this(key, null) { }

        public LocalizationData(string key, string defaultValue)
        {
            this._key = key;
            this._defaultValue = defaultValue;

            LanguageChangedEventManager.AddListener(LocalizationManager.Instance, this);
        }

        ~LocalizationData()
        {
            // The finalizer passes false, so only an explicit Dispose removes the listener.
            Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                LanguageChangedEventManager.RemoveListener(LocalizationManager.Instance, this);
            }
        }

        #region IWeakEventListener
        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            if (managerType != typeof(LanguageChangedEventManager))
            {
                // Returning false tells WPF this listener did not handle an event from another
                // manager.
                return false;
            }

            this.OnLanguageChanged(sender, e);

            return true;
        }
        #endregion

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                // The property name must match Value exactly, or bound targets would not re-read
                // the text.
                handler(this, new PropertyChangedEventArgs("Value"));
            }
        }
    }
}
