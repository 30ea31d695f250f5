/*
 * Drives the decryption tab from MainManager's state. Each state change sets a hint text and
 * enables the decrypt button only in Downloaded, which is also when the viewer is bound to
 * MainManager.Instance.Tender. A change of the SelectedIndicator setting rebinds the viewer so its
 * templates are selected again. The button calls DoDecryption, and hyperlinks in the viewer open
 * their local path through the shell.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SolbeTec.Client.Helper;
using SolbeTec.Client.Properties;
using SolbeTec.Library.Entities;

namespace SolbeTec.Client.Controls
{
    /// <summary>
    /// Interaction logic for CryptographyPanel.xaml
    /// </summary>
    public partial class CryptographyPanel : UserControl
    {
        #region Constructors

        public CryptographyPanel()
        {
            InitializeComponent();
            Initialize();
        }

        private void Initialize()
        {
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                CodeBehindLanguageManager.Instance.Add("Cryptography_Description_Unknown", "Select a file on the download tab.");
                CodeBehindLanguageManager.Instance.Add("Cryptography_Description_NoFiles", "Start the download on the download tab.");
                CodeBehindLanguageManager.Instance.Add("Cryptography_Description_Downloading", "Download is in progress.");
                CodeBehindLanguageManager.Instance.Add("Cryptography_Description_Downloaded", "Start the decryption.");
                CodeBehindLanguageManager.Instance.Add("Cryptography_Description_Decrypting", "Decryption is in progress.");
                CodeBehindLanguageManager.Instance.Add("Cryptography_Description_Decrypted", "All files are loaded and decrypted.");
                CodeBehindLanguageManager.Instance.Add("Cryptography_Description_Default", "Unknown state was detected.");

                // Subscribing and then applying the current state makes a panel created after a
                // state change still show the right text and button state.
                Settings.Default.PropertyChanged += new PropertyChangedEventHandler(Default_PropertyChanged);
                MainManager.Instance.StateChanged += new EventHandler<StateChangedEventArgs>(MainManager_Changed);
                UpdateView(MainManager.Instance.State);
            }
        }

        /// <summary>
        /// NoFiles clears the viewer's DataContext and Downloaded sets it. The other states leave
        /// the binding alone, so Decrypting and Decrypted keep showing the tender bound in
        /// Downloaded.
        /// </summary>
        private void UpdateView(MainManager.States state)
        {
            switch (state)
            {
                case MainManager.States.Unknown:
                    tblOperation.Text = CodeBehindLanguageManager.Instance["Cryptography_Description_Unknown"];
                    btCryptography.IsEnabled = false;
                    break;
                case MainManager.States.NoFiles:
                    tblOperation.Text = CodeBehindLanguageManager.Instance["Cryptography_Description_NoFiles"];
                    btCryptography.IsEnabled = false;
                    svViewer.DataContext = null;
                    break;
                case MainManager.States.Downloading:
                    tblOperation.Text = CodeBehindLanguageManager.Instance["Cryptography_Description_Downloading"];
                    btCryptography.IsEnabled = false;
                    break;
                case MainManager.States.Downloaded:
                    tblOperation.Text = CodeBehindLanguageManager.Instance["Cryptography_Description_Downloaded"];
                    btCryptography.IsEnabled = true;
                    //binden
                    svViewer.DataContext = MainManager.Instance.Tender;
                    break;
                case MainManager.States.Decrypting:
                    tblOperation.Text = CodeBehindLanguageManager.Instance["Cryptography_Description_Decrypting"];
                    btCryptography.IsEnabled = false;
                    break;
                case MainManager.States.Decrypted:
                    tblOperation.Text = CodeBehindLanguageManager.Instance["Cryptography_Description_Decrypted"];
                    btCryptography.IsEnabled = false;
                    break;
                default:
                    tblOperation.Text = CodeBehindLanguageManager.Instance["Cryptography_Description_Default"];
                    btCryptography.IsEnabled = false;
                    break;
            }
        }

        void MainManager_Changed(object sender, StateChangedEventArgs e)
        {
            UpdateView(e.State);
        }

        void Default_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Assigning the same object again would not count as a change. Going through null
            // forces the bindings to refresh, so IndicatorItemDataTemplateSelector runs again with
            // the new resource key.
            if (e.PropertyName.Equals("SelectedIndicator"))
            {
                svViewer.DataContext = null;
                svViewer.DataContext = MainManager.Instance.Tender;
            }
        }

        #endregion

        #region Events
        private void btCryptography_Click(object sender, RoutedEventArgs e)
        {
            // The button's enabled state changes only through later StateChanged notifications
            // handled by UpdateView.
            MainManager.Instance.DoDecryption();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Hyperlink link = sender as Hyperlink;
            if (link != null)
            {
                // Only the LocalPath of the link is started, so the link must point at a
                // file-system path. ErrorDialog makes the shell report a failure to open it.
                Process.Start(new ProcessStartInfo { FileName = link.NavigateUri.LocalPath, ErrorDialog = true });
            }
        }
        #endregion
    }
}
