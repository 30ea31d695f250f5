/*
 * Searches the current user's personal certificate store for certificates whose subject name
 * contains the entered text and lists them. The selected certificate can then be exported as a
 * password-protected PKCS#12 (PFX) file. Choosing a certificate enables the password box and
 * export button; export reads the password, asks for a target file, writes the bytes and then
 * clears the password.
 */
using SolbeTec.Cryptography.Utilities;
using SolbeTec.Client.Helper;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolbeTec.Client.Controls
{
	/// <summary>
	/// Interaction logic for CertificateExportPanel.xaml
	/// </summary>
	public partial class CertificateExportPanel : UserControl
	{
		public CertificateExportPanel()
		{
			this.InitializeComponent();
		}

		private void btFind_Click(object sender, RoutedEventArgs e)
		{
			// Starts empty so that, if the store cannot be read, the warning is shown and the
			// search below still runs and leaves the list empty.
			X509Certificate2Collection lsCertificates = new X509Certificate2Collection();
			try
			{
				//Current user's certificates
				lsCertificates.AddRange(LoadCertificatesFromStore(StoreName.My, StoreLocation.CurrentUser));
			}
			catch (Exception ex)
			{
				MessageBoxFactory.ShowWarningBox("Warnung", ex.Message, MessageBoxButton.OK, MessageBoxResult.OK);
			}

			string sIdentCode = this.tbIdentCode.Text.Trim();
			// Passing false keeps expired or otherwise invalid certificates in the result.
			this.lbCertificates.ItemsSource = lsCertificates.Find(X509FindType.FindBySubjectName, sIdentCode, false);
		}

		/// <summary>
		/// Load certificates from store.
		/// </summary>
		/// <param name="storeName">Store name.</param>
		/// <param name="storeLocation">Store location (local or machine).</param>
		/// <returns>Collection of certificates.</returns>
		private static X509Certificate2Collection LoadCertificatesFromStore(StoreName storeName, StoreLocation storeLocation)
		{
			// A failure while opening the store is rethrown with the store location and name in
			// the message and the original as inner exception; btFind_Click shows it as a warning.
			try
			{
				X509Store store = new X509Store(storeName, storeLocation);
				try
				{
					store.Open(OpenFlags.ReadOnly);
					return store.Certificates;
				}
				finally
				{
					// Ressourcen immer freigeben
					store.Close();
				}
			}
			catch (Exception ex)
			{
				throw new Exception(
						string.Format("Fehler beim Zugriff auf Zertifikatsspeicher '{0}.{1}'.", storeLocation, storeName),
						ex);
			}
		}

		private void btExport_Click(object sender, RoutedEventArgs e)
		{
			if (this.lbCertificates.SelectedItem is X509Certificate2 certificate)
			{
				if (this.pwsbPassword.SecurePassword.Length == 0)
				{
					MessageBoxFactory.ShowWarningBox("Warnung", "Bitte geben Sie ein Passwort zur Absicherung des Zertifikats ein.", MessageBoxButton.OK, MessageBoxResult.OK);
					return;
				}

				try
				{
					// see: http://msdn.microsoft.com/de-de/library/bb720602.aspx
					byte[] raw = certificate.Export(X509ContentType.Pfx, this.pwsbPassword.SecurePassword);
					// The certificate is exported before the save dialog opens, so if the dialog
					// returns no file name the exported bytes are simply discarded.
					SaveDialogFactory.CreatePKCS12Dialog(out string sFile);
					if (!string.IsNullOrEmpty(sFile))
					{
						File.WriteAllBytes(UncPath.Unc(sFile), raw);
					}
				}
				catch (Exception ex)
				{
					MessageBoxFactory.ShowErrorBox("Fehler", ex.Message, MessageBoxButton.OK, MessageBoxResult.OK);
				}
			}
			// Runs after every export attempt, whether it succeeded or failed, and also when
			// nothing was selected.
			pwsbPassword.Clear();
		}

		private void lbCertificates_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			X509Certificate2 cert = (sender as ListBox)?.SelectedItem as X509Certificate2;
			// Export and password entry are only possible while a certificate is selected.
			btExport.IsEnabled = cert != null;
			pwsbPassword.IsEnabled = cert != null;
		}

		private void tbIdentCode_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				// Marking the event handled stops further processing of the key after the search.
				btFind_Click(sender, e);
				e.Handled = true;
			}
		}
	}
}
