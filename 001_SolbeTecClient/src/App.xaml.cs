using System.Windows;
using SolbeTec.Localization;
using SolbeTec.Localization.LocalizationProviders;

namespace SolbeTec.Client
{
    /// <summary>
    /// Interaction logic for App.xaml. The texts come from the client's Language resources, set
    /// before the main window is created.
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            LocalizationManager.Instance.LocalizationProvider = ResxProvider.Create("SolbeTec.Client.Language", typeof(App).Assembly);
        }
    }
}
