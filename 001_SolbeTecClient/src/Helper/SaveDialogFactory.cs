/*
 * Shows a Windows Forms save-file dialog owned by the WPF main window and passes the chosen path
 * back through an out parameter, or an empty string when the user cancels. The static constructor
 * registers filters and the save title with CodeBehindLanguageManager. A key that both this and
 * the open dialog factory register keeps the default of whichever registers it first. The
 * convenience overloads pair a filter with either the localized save title or a caller's title,
 * and all of them end in Create.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace SolbeTec.Client.Helper
{
    /// <summary>
    /// The save dialog factory.
    /// </summary>
    public class SaveDialogFactory
    {
        /// <summary>
        /// Initializes static members of the <see cref="SaveDialogFactory"/> class.
        /// </summary>
        static SaveDialogFactory()
        {
            CodeBehindLanguageManager.Instance.Add("FileFilter_All", "All files|*.*");
            CodeBehindLanguageManager.Instance.Add("FileFilter_Zip", "Zip files|*.zip|All files|*.*");
            CodeBehindLanguageManager.Instance.Add("FileFilter_PKCS12", "PKCS#12 Dateien|*.pfx;*.p12|Alle Dateien|*.*");
            CodeBehindLanguageManager.Instance.Add("GenericTitle_SaveDialog", "Save");
        }


        /// <summary>
        /// Shows a save dialog for all files.
        /// </summary>
        /// <param name="filename">
        /// The filename.
        /// </param>
        public static void CreateAllDialog(out string filename)
        {
            // The title and the filter both come from the language manager, so the dialog shows
            // whatever text is registered under those keys.
            Create(CodeBehindLanguageManager.Instance["GenericTitle_SaveDialog"],
                   CodeBehindLanguageManager.Instance["FileFilter_All"],
                   out filename);
        }

        public static void CreatePKCS12Dialog(out string filename)
        {
            Create(CodeBehindLanguageManager.Instance["GenericTitle_SaveDialog"],
                   CodeBehindLanguageManager.Instance["FileFilter_PKCS12"],
                   out filename);
        }

        public static void CreateZipDialog(out string filename)
        {
            Create(CodeBehindLanguageManager.Instance["GenericTitle_SaveDialog"],
                   CodeBehindLanguageManager.Instance["FileFilter_Zip"],
                   out filename);
        }

        /// <summary>
        /// Shows a save dialog for all files with the specified title.
        /// </summary>
        /// <param name="title">
        /// The title.
        /// </param>
        /// <param name="filename">
        /// The filename.
        /// </param>
        public static void CreateAllDialog(string title, out string filename)
        {
            Create(title, CodeBehindLanguageManager.Instance["FileFilter_All"], out filename);
        }

        public static void CreatePKCS12Dialog(string title, out string filename)
        {
            Create(title, CodeBehindLanguageManager.Instance["FileFilter_PKCS12"], out filename);
        }

        public static void CreateZipDialog(string title, out string filename)
        {
            Create(title, CodeBehindLanguageManager.Instance["FileFilter_Zip"], out filename);
        }

        #region Public Methods

        /// <summary>
        /// Shows the save file dialog.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <param name="fileFilter">The file filter.</param>
        /// <param name="filename">The filename.</param>
        public static void Create(string title, string fileFilter, out string filename)
        {
            using (var sfd = new SaveFileDialog())
            {
                // Null or empty arguments fall back to the all-files filter and the localized save
                // title, the same defaults the static constructor registers.
                sfd.Filter = string.IsNullOrEmpty(fileFilter) ? 
                    CodeBehindLanguageManager.Instance["FileFilter_All"] 
                    : fileFilter;
                sfd.Title = string.IsNullOrEmpty(title)
                            ? CodeBehindLanguageManager.Instance["GenericTitle_SaveDialog"]
                            : title;
                // Unlike the open dialog, names are validated here, so the dialog accepts only
                // valid file names.
                sfd.ValidateNames = true;

                // The handle of the main window's HwndSource becomes the dialog's owner.
                IntPtr handle = (PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow) as HwndSource).Handle;
                var dResult = sfd.ShowDialog(new DialogOwner(handle));

                // Any result other than OK gives an empty string rather than null.
                filename = dResult == DialogResult.OK
                    ? sfd.FileName
                    : "";
            }
        }

        #endregion
    }
}
