/*
 * Lets the user pick a PKCS#12 file and password, and checks that it holds a certificate with a
 * private key that matches one entry of Recipients. The path text box, Select button and Check/OK
 * buttons feed ExamineResult, which calls CheckFile. CheckFile first tries a store load through
 * PfxOpen and falls back to LoadCertificate, then returns a CheckFileResult. A successful check
 * sets Certificate and the status text; a failed one clears both and the password box. When the
 * dialog closes with a true DialogResult and the import box checked, Window_Closing hands
 * Certificate to CertificateBroker and keeps the window open if the import throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Windows;
using System.Windows.Controls;
using SolbeTec.Client.Helper;
using SolbeTec.Cryptography;
using SolbeTec.Cryptography.Interop;

namespace SolbeTec.Client.Controls
{
    /// <summary>
    /// Interaction logic for CertificateWindow.xaml
    /// </summary>
    public partial class CertificateWindow : Window
    {
        #region Properties

        /// <summary>
        /// Setting this also binds the recipient list box. CheckFile walks this list, so it must be
        /// set before Check or OK is used; each item names a subject key identifier or an
        /// X509IssuerSerial.
        /// </summary>
        private List<SubjectIdentifier>     _recipients;
        public List<SubjectIdentifier>      Recipients
        {
            get { return _recipients; }
            set
            {
                lbRecipients.ItemsSource = _recipients = value;
            }
        }
        
        /// <summary>
        /// Holds the certificate from the last successful check and is set back to null by a failed
        /// one, so after OK it holds the matched certificate.
        /// </summary>
        private X509Certificate2            _certificate;
        public X509Certificate2             Certificate
        {
            get { return _certificate; }
            private set { _certificate = value; }
        }
              
        #endregion

        #region Constructors

        public CertificateWindow()
        {
            InitializeComponent();
            Initialize();
        }

        private void Initialize()
        {
            // In design mode no status strings are registered.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                CodeBehindLanguageManager.Instance.Add("CertificateWindow_Status_Ok", "Certificate is ok.");
                CodeBehindLanguageManager.Instance.Add("CertificateWindow_Status_Failed", "Certificate check failed.");
            }
        }
        #endregion

        #region Methods
        
        /// <summary>
        /// Looks for a certificate in the PKCS#12 file that matches one recipient by subject key
        /// identifier or by issuer name and serial number and that has a private key. It tries a
        /// store-based load first, then a single X509Certificate2 load. Errors are stored in the
        /// result instead of being thrown.
        /// </summary>
        private CheckFileResult CheckFile(string fileName, ref string password)
        {
            CheckFileResult ret = new CheckFileResult();
            try
            {
                X509Certificate2 certificate = null;
                PfxOpen pfxOpen = new PfxOpen();
                X509Store store = null;
                // With no password typed, the store load runs with null first and is retried with
                // an empty string only for native error 0x56.
                if (string.IsNullOrEmpty(password))
                {
                    string pass = null;
                    try
                    {
                        store = pfxOpen.LoadPfx(fileName, ref pass);
                    }
                    catch (Win32Exception ex)
                    {
                        // Any other Win32 error code is swallowed here, so store stays null and
                        // the single-certificate fallback below runs instead.
                        if (ex.NativeErrorCode == 0x56)
                        {
                            pass = string.Empty;
                            store = pfxOpen.LoadPfx(fileName, ref pass);
                        }
                    }
                }
                else
                {
                    store = pfxOpen.LoadPfx(fileName, ref password);
                }

                if (store != null)
                {
                    bool found = false;
                    // Recipients are tried in list order and the first one with a usable match
                    // ends the search, so later recipients are never examined.
                    foreach (SubjectIdentifier recipient in Recipients)
                    {
                        // Filters by subject key identifier, or by issuer first, then by serial
                        // number. Passing false for validOnly means expired or untrusted
                        // certificates still match.
                        X509Certificate2Enumerator enumerator = (recipient.Type == SubjectIdentifierType.SubjectKeyIdentifier
                            ? store.Certificates.Find(X509FindType.FindBySubjectKeyIdentifier, recipient.Value, false)
                            : store.Certificates.Find(X509FindType.FindByIssuerDistinguishedName, ((X509IssuerSerial)recipient.Value).IssuerName, false).Find(X509FindType.FindBySerialNumber, ((X509IssuerSerial)recipient.Value).SerialNumber, false)).GetEnumerator();
                        while (enumerator.MoveNext())
                        {
                            X509Certificate2 cert = enumerator.Current;
                            // Matches without a private key are skipped, because the dialog
                            // accepts only a certificate it could use for decryption.
                            if (cert.HasPrivateKey)
                            {
                                certificate = cert;
                                found = true;
                                break;
                            }
                        }
                        if (found)
                        {
                            ret.Result = true;
                            break;
                        }
                    }
                    // The store is closed whether or not a match was found; certificate keeps its
                    // reference to the matched object.
                    store.Close();
                }
                else
                {
                    // Fallback when no store was opened, including after a swallowed Win32 error.
                    // LoadCertificate returns null on CryptographicException, so with no password
                    // the null attempt failing leads to a second try with an empty string.
                    X509Certificate2 x509 = null;
                    if (string.IsNullOrEmpty(password))
                    {
                        string pass = null;
                        x509 = LoadCertificate(fileName, ref pass);
                        if (x509 == null)
                        {
                            pass = string.Empty;
                            x509 = LoadCertificate(fileName, ref pass);
                        }
                    }
                    else
                    {
                        x509 = LoadCertificate(fileName, ref password);
                    }
                    if (x509 != null)
                    {
                        foreach (SubjectIdentifier recipient in Recipients)
                        {
                            // Unlike the store search, issuer and serial are compared here as
                            // exact strings against IssuerName.Name and SerialNumber, while the
                            // subject key identifier uses Find on a one-element collection.
                            bool matches = recipient.Type == SubjectIdentifierType.SubjectKeyIdentifier
                                ? new X509Certificate2Collection(x509).Find(X509FindType.FindBySubjectKeyIdentifier, recipient.Value, false).Count > 0
                                : (x509.IssuerName.Name == ((X509IssuerSerial)recipient.Value).IssuerName) && (x509.SerialNumber == ((X509IssuerSerial)recipient.Value).SerialNumber);
                            if (matches && x509.HasPrivateKey)
                            {
                                certificate = x509;
                                ret.Result = true;
                                break;
                            }
                        }
                    }
                }
                // Stays null when no recipient matched, and Result stays false as set by the
                // CheckFileResult constructor.
                ret.Certificate = certificate;
            }
            catch (Win32Exception ex)
            {
                // No exception leaves CheckFile; ExamineResult shows the Message of the stored
                // exception as status text.
                ret.RaisedException = ex;
            }
            catch (CryptographicException ex)
            {
                ret.RaisedException = ex;
            }
            catch (Exception ex)
            {
                ret.RaisedException = ex;
            }
            return ret;
        }

        /// <summary>
        /// Returns true only when CheckFile found a matching certificate with a private key. Both
        /// Check and OK call it, so every OK re-reads the file with the current password.
        /// </summary>
        private bool ExamineResult()
        {
            string password = pwsbPassword.Password;
            CheckFileResult result = CheckFile(tbCertificatePath.Text, ref password);
            // Drops the local reference to the password copy once the check is done.
            password = null;

            if (result.Result)
            {
                Certificate = result.Certificate;
                tblStatus.Text = CodeBehindLanguageManager.Instance["CertificateWindow_Status_Ok"];
            }
            else
            {
                Certificate = null;
                tblStatus.Text = (result.RaisedException != null) ? result.RaisedException.Message : CodeBehindLanguageManager.Instance["CertificateWindow_Status_Failed"];
                // The password is cleared only on failure, so after a failed check the user has to
                // type it again.
                pwsbPassword.Clear();
            }
            return result.Result;
        }

        private void tbCertificatePath_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Check is enabled by any non-empty path text; the path is not validated until
            // ExamineResult runs.
            btCheck.IsEnabled = !string.IsNullOrEmpty(tbCertificatePath.Text);
        }

        private void btOk_Click(object sender, RoutedEventArgs e)
        {
            if (ExamineResult())
            {
                // Setting DialogResult before Close is what makes Window_Closing attempt the
                // import.
                DialogResult = true;
                Close();
            }
        }

        private void btCheck_Click(object sender, RoutedEventArgs e)
        {
            ExamineResult();
        }

        private void btSelect_Click(object sender, RoutedEventArgs e)
        {
            // The password is cleared even when the file dialog is cancelled, but the path text
            // keeps its old value in that case.
            pwsbPassword.Clear();
            string fileName;
            OpenDialogFactory.CreatePkcs12Dialog(btSelect.Content.ToString(), out fileName);
            if (!string.IsNullOrEmpty(fileName))
            {
                tbCertificatePath.Text = fileName;
            }
        }

        /// <summary>
        /// Wraps the X509Certificate2 file constructor and turns only CryptographicException into a
        /// null result; other exceptions reach CheckFile's handlers.
        /// </summary>
        private X509Certificate2 LoadCertificate(string fileName, ref string password)
        {
            X509Certificate2 ret = null;
            try
            {
                ret = new X509Certificate2(fileName, password);
            }
            catch (CryptographicException) { }
            return ret;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Runs on every close, but imports only for an accepted dialog with the import box
            // checked. A CryptographicException from the import cancels the close and shows its
            // message.
            if (DialogResult.HasValue && DialogResult.Value)
            {
                if (chkbImportCertificate.IsChecked.HasValue && chkbImportCertificate.IsChecked.Value)
                {
                    //import certificate
                    CertificateBroker broker = new CertificateBroker();
                    try
                    {
                        broker.ImportCertificate(Certificate);
                    }
                    catch (CryptographicException ex)
                    {
                        e.Cancel    = true;
                        tblStatus.Text  = ex.Message;
                    }
                }
            }
        }

        #endregion

        #region Private class
        /// <summary>
        /// Carries the outcome of CheckFile. A new instance means not found, no exception and no
        /// certificate, and CheckFile fills in the fields it reaches.
        /// </summary>
        private class CheckFileResult
        {
            public bool                 Result { get; set; }
            public Exception            RaisedException { get; set; }
            public X509Certificate2     Certificate { get; set; }

            public CheckFileResult() : this(false, null, null) { }
            private CheckFileResult(bool result, Exception raisedException, X509Certificate2 certificate)
            {
                Result              = result;
                RaisedException     = raisedException;
                Certificate         = certificate;
            }
        }   
        #endregion
    }
}
