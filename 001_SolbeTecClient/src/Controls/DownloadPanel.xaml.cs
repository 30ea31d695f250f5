/*
 * Drives the download tab. It registers hint texts per MainManager state and refreshes them on
 * every StateChanged event. The download button is enabled only in the NoFiles state. Choosing a
 * zip file creates a TenderInfo from it and passes it to MainManager, and the button then starts
 * MainManager's download.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SolbeTec.Client.Helper;
using SolbeTec.Client.Properties;
using SolbeTec.Library.Entities;

namespace SolbeTec.Client.Controls
{
    /// <summary>
    /// Interaction logic for DownloadPanel.xaml
    /// </summary>
    public partial class DownloadPanel : UserControl
    {
        #region Constructors

        public DownloadPanel()
        {
            InitializeComponent();
            Initialize();
        }

        private void Initialize()
        {
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                CodeBehindLanguageManager.Instance.Add("Download_Description_Unknown", "Select a file.");
                CodeBehindLanguageManager.Instance.Add("Download_Description_NoFiles", "Start the download.");
                CodeBehindLanguageManager.Instance.Add("Download_Description_Downloading", "Download is in progress.");
                CodeBehindLanguageManager.Instance.Add("Download_Description_Downloaded", "Start the decryption on the decryption tab.");
                CodeBehindLanguageManager.Instance.Add("Download_Description_Decrypting", "Decryption is in progress.");
                CodeBehindLanguageManager.Instance.Add("Download_Description_Decrypted", "All files are loaded and decrypted.");
                CodeBehindLanguageManager.Instance.Add("Download_Description_Default", "Unknown state was detected.");

                // The current state is applied right after subscribing, so the view is correct
                // before the first StateChanged event arrives.
                MainManager.Instance.StateChanged += new EventHandler<StateChangedEventArgs>(MainManager_Changed);
                UpdateView(MainManager.Instance.State);
            }
        }

        /// <summary>
        /// The download button is enabled in NoFiles only. For example, while Downloading and in
        /// every later state it stays disabled, and the text tells the user what to do next.
        /// </summary>
        private void UpdateView(MainManager.States state)
        {
            switch (state)
            {
                case MainManager.States.Unknown:
                    tblOperation.Text = CodeBehindLanguageManager.Instance["Download_Description_Unknown"];
                    btDownload.IsEnabled = false;
                    break;
                case MainManager.States.NoFiles:
                    tblOperation.Text = CodeBehindLanguageManager.Instance["Download_Description_NoFiles"];
                    btDownload.IsEnabled = true;
                    break;
                case MainManager.States.Downloading:
                    tblOperation.Text = CodeBehindLanguageManager.Instance["Download_Description_Downloading"];
                    btDownload.IsEnabled = false;
                    break;
                case MainManager.States.Downloaded:
                    tblOperation.Text = CodeBehindLanguageManager.Instance["Download_Description_Downloaded"];
                    btDownload.IsEnabled = false;
                    break;
                case MainManager.States.Decrypting:
                    tblOperation.Text = CodeBehindLanguageManager.Instance["Download_Description_Decrypting"];
                    btDownload.IsEnabled = false;
                    break;
                case MainManager.States.Decrypted:
                    tblOperation.Text = CodeBehindLanguageManager.Instance["Download_Description_Decrypted"];
                    btDownload.IsEnabled = false;
                    break;
                default:
                    tblOperation.Text = CodeBehindLanguageManager.Instance["Download_Description_Default"];
                    btDownload.IsEnabled = false;
                    break;
            }
        }

        void MainManager_Changed(object sender, StateChangedEventArgs e)
        {
            UpdateView(e.State);    
        }

        #endregion

        #region Events

        private void btLoadZip_Click(object sender, RoutedEventArgs e)
        {
            // While an operation is running the click does nothing, so a tender cannot be replaced
            // in mid-operation.
            if (!OperationManager.Instance.IsOperationRunning)
            {
                string fileName;
                OpenDialogFactory.CreateZipDialog(null, out fileName);
                // The text box takes whatever the dialog returned, so a cancelled dialog can also
                // blank the shown path. SetTender runs only for a non-empty name.
                tbPathZip.Text = fileName;
                if (!string.IsNullOrEmpty(fileName))
                {
                    // The tender is built from the chosen zip path and the configured default
                    // folder.
                    TenderInfo info = TenderInfo.Create(fileName, Settings.Default.DefaultFolder);
                    MainManager.Instance.SetTender(info);
                }
            }
        }

        private void btDownload_Click(object sender, RoutedEventArgs e)
        {
            // Whether this is allowed depends only on btDownload being enabled, which UpdateView
            // limits to the NoFiles state.
            MainManager.Instance.DoDownload();
        }

        #endregion

    }
}
