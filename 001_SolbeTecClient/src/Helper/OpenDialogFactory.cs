/*
 * Shows Windows Forms open-file and folder dialogs owned by the WPF main window and hands the
 * choice back through an out parameter, which is an empty string when the user cancels. The static
 * constructor registers default filters and titles with CodeBehindLanguageManager before any
 * method reads them. An empty filter, title or description falls back to those defaults. The
 * folder dialog opens at the saved download folder and stores a newly chosen folder back into the
 * application settings.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using SolbeTec.Client.Helper;

namespace SolbeTec.Client.Helper
{
    public static class OpenDialogFactory
    {
        static OpenDialogFactory()
        {
            CodeBehindLanguageManager.Instance.Add("FileFilter_All", "All files|*.*");
            CodeBehindLanguageManager.Instance.Add("FileFilter_Zip", "Zip files|*.zip|All files|*.*");
            CodeBehindLanguageManager.Instance.Add("FileFilter_PKCS12", "PKCS#12 Dateien|*.pfx;*.p12|Alle Dateien|*.*");
            CodeBehindLanguageManager.Instance.Add("GenericTitle_OpenDialog", "Open");
            CodeBehindLanguageManager.Instance.Add("GenericTitle_FolderDialogDescription", "Select a folder.");
        }


        public static void CreatePkcs12Dialog(string title, out string fileName)
        {
            Create(title, CodeBehindLanguageManager.Instance["FileFilter_PKCS12"], out fileName);
        }

        public static void CreateZipDialog(string title, out string fileName)
        {
            Create(title, CodeBehindLanguageManager.Instance["FileFilter_Zip"], out fileName);
        }

        /// <summary>
        /// Shows the open file dialog.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <param name="fileFilter">The file filter.</param>
        /// <param name="fileName">The filename.</param>
        private static void Create(string title, string fileFilter, out string fileName)
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.CheckFileExists = true;
                // Filters are description|pattern pairs, and one pair can hold several patterns
                // separated by semicolons, as in the PKCS#12 default.
                ofd.Filter = string.IsNullOrEmpty(fileFilter) ? CodeBehindLanguageManager.Instance["FileFilter_All"] : fileFilter;
                ofd.Multiselect = false;
                ofd.Title = string.IsNullOrEmpty(title) ? CodeBehindLanguageManager.Instance["GenericTitle_OpenDialog"] : title;
                // With Multiselect off, FileName holds one path.
                ofd.ValidateNames = false;

                var mainWindow = System.Windows.Application.Current?.MainWindow;
                // With no main window or no HWND the handle is zero, and the dialog shows without
                // an owner.
                var handle = mainWindow == null
                    ? IntPtr.Zero
                    : (PresentationSource.FromVisual(mainWindow) as HwndSource)?.Handle ?? IntPtr.Zero;

                 var dResult = ofd.ShowDialog(new DialogOwner(handle));

                // Any result other than OK gives an empty string, so callers test for empty rather
                // than null.
                fileName = dResult == DialogResult.OK
                    ? ofd.FileName
                    : "";
            }
        }

        public static void CreateFolderDialog(string description, out string folder)
        {
            using (var folderBrowser = new FolderBrowserDialog {
                Description = string.IsNullOrEmpty(description) ? 
                    CodeBehindLanguageManager.Instance["GenericTitle_FolderDialogDescription"] : description,
                ShowNewFolderButton = false,
            })
            {

                // An empty setting leaves the dialog at its own start location.
                if (!String.IsNullOrEmpty(Properties.Settings.Default.DownloadFolder))
                {
                    folderBrowser.SelectedPath = Properties.Settings.Default.DownloadFolder;
                }     

                var mainWindow = System.Windows.Application.Current?.MainWindow;
                var handle = mainWindow == null
                    ? IntPtr.Zero
                    : (PresentationSource.FromVisual(mainWindow) as HwndSource)?.Handle ?? IntPtr.Zero;

                if (folderBrowser.ShowDialog(new DialogOwner(handle)) == DialogResult.OK)
                {
                    folder = folderBrowser.SelectedPath;
                    // Settings are saved only when the choice differs from the stored folder, so
                    // picking the same folder again writes nothing.
                    if (folder != Properties.Settings.Default.DownloadFolder)
                    {
                        Properties.Settings.Default.DownloadFolder = folder;
                        Properties.Settings.Default.Save();
                    }
                }
                else
                    folder = "";
            }
        }
    }
}
