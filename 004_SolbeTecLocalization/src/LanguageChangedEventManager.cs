/*
 * Relays LocalizationManager's LanguageChanged event to listeners through the WPF weak event
 * pattern, so a subscriber does not stay alive just because it is registered. One shared manager
 * instance is created on first access. Following WeakEventManager's rules, it hooks a source when
 * that source gets its first listener and unhooks it when the last one leaves. Each raised event
 * is passed on through DeliverEvent.
 */
using System;
using System.Windows;

namespace SolbeTec.Localization
{
    public class LanguageChangedEventManager : WeakEventManager
    {
        public static void AddListener(LocalizationManager source, IWeakEventListener listener)
        {
            CurrentManager.ProtectedAddListener(source, listener);
        }

        public static void RemoveListener(LocalizationManager source, IWeakEventListener listener)
        {
            CurrentManager.ProtectedRemoveListener(source, listener);
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            DeliverEvent(sender, e);
        }

        /// <summary>
        /// The base class calls this to attach to a source; the cast throws if the source is not a
        /// LocalizationManager.
        /// </summary>
        protected override void StartListening(object source)
        {
            ((LocalizationManager)source).LanguageChanged += OnLanguageChanged;
        }

        protected override void StopListening(object source)
        {
            ((LocalizationManager)source).LanguageChanged -= OnLanguageChanged;
        }

        private static LanguageChangedEventManager CurrentManager
        {
            get
            {
                var managerType = typeof(LanguageChangedEventManager);
                var manager = (LanguageChangedEventManager)GetCurrentManager(managerType);

                // at first use, create and register a new manager
                if (manager == null)
                {
                    manager = new LanguageChangedEventManager();
                    SetCurrentManager(managerType, manager);
                }

                return manager;
            }
        }
    }
}
