/*
 * Singleton that moves one tender through a fixed workflow and raises StateChanged on every change
 * of state. Setting a tender starts the workflow. A download then runs a decrypt-and-unzip, zip or
 * collect-and-unzip operation, and a decryption follows. Each step runs through OperationManager,
 * one operation at a time. Each completion callback sets the next state and starts the next step.
 * When an operation reports that a certificate is required, a dialog asks for one, and the same
 * step is retried with the added certificate. After decryption, an XML report and its HTML
 * transform are written and registered as the report form.
 */
using SolbeTec.Library.Entities;
using SolbeTec.Library.Operations;
using SolbeTec.Cryptography.Utilities;
using SolbeTec.Client.Controls;
using SolbeTec.Client.Helper;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Xml.Xsl;

namespace SolbeTec.Client
{
    #region Classes

    internal sealed class MainManager
    {
        #region Enums

        /// <summary>
        /// Workflow stages. Unknown means no tender, NoFiles means a tender is set but nothing is
        /// downloaded yet, and each ...ing value lasts while its operation runs.
        /// </summary>
        internal enum States
        {
            Unknown, NoFiles, Downloading, Downloaded, Decrypting, Decrypted
        }

        #endregion Enums

        #region LazyInstance

        /// <summary>
        /// Holds the single instance, so the private constructor and its text registration run
        /// once.
        /// </summary>
        [DebuggerStepThrough]
        private sealed class LazyInstance
        {
            #region Static Fields

            internal static readonly MainManager InternalInstance = new MainManager();

            #endregion Static Fields
        }

        #endregion LazyInstance

        #region Fields

        private TenderInfo _tender;
        private States _state;
        /// <summary>
        /// Operation objects are created on first use and then reused; their Tender is reassigned
        /// before every run, so certificates added to them carry over to retries.
        /// </summary>
        private DecryptOperation _decryptOperation;
        private DecryptAndUnzipOperation _decryptAndUnzipOperation;
        private ZipOperation _zipOperation;
        private CollectAndUnzipOperation _collectAndUnzipOperation;

        #endregion Fields

        #region Properties

        internal static MainManager Instance => LazyInstance.InternalInstance;

        private bool HasTender => _tender != null;

        /// <summary>
        /// Undefined enum values throw. StateChanged fires only when the value really changes, and
        /// the field is assigned before the handlers run, so they read the new value from State as
        /// well.
        /// </summary>
        internal States State
        {
            get => _state;
            private set
            {
                if (Enum.IsDefined(typeof(States), value) == false)
                {
                    throw new InvalidEnumArgumentException("value", (int) value, typeof(States));
                }

                if (_state != value)
                {
                    OnStateChanged(this, new StateChangedEventArgs(_state = value));
                }
            }
        }

        /// <summary>
        /// Replacing the tender drops the cached decrypt and zip operations. The state then returns
        /// to Unknown for null, or to NoFiles otherwise, so that the workflow starts again.
        /// </summary>
        public TenderInfo Tender
        {
            get => _tender;
            private set
            {
                _tender = value;
                _decryptOperation = null;
                _zipOperation = null;

                // zuerst das set und feuer danach das event, sonst kann es in Abhängigkeit kommen
                State = _tender == null ? States.Unknown : States.NoFiles;
            }
        }

        #endregion Properties

        #region Events

        internal event EventHandler<StateChangedEventArgs> StateChanged;

        #endregion Events

        #region Constructors

        /// <summary>
        /// Registers the text keys this class looks up later, with English default texts. The last
        /// two keys are added by key alone.
        /// </summary>
        private MainManager()
        {
            CodeBehindLanguageManager.Instance.Add("Tender_Change_Title", "Change tender");
            CodeBehindLanguageManager.Instance.Add("Tender_Change_Text", "Do you want to change the tender?");
            CodeBehindLanguageManager.Instance.Add("Tender_Change_Title_OperationRunning", "Change not possible");
            CodeBehindLanguageManager.Instance.Add("Tender_Change_Text_OperationRunning", "Can not change the tender during an executing operation.");
            CodeBehindLanguageManager.Instance.Add("Tender_BackupFailed_Title", "Tender backup failed");
            CodeBehindLanguageManager.Instance.Add("Tender_BackupFailed_Text", "The Tender backup operation failed.");
            CodeBehindLanguageManager.Instance.Add("Tender_DirectoryExists_Caption");
            CodeBehindLanguageManager.Instance.Add("Tender_DirectoryExists_Text");
        }

        #endregion Constructors

        /// <summary>
        /// Does nothing unless no operation is running, a tender is set and the state is NoFiles.
        /// An archive name takes precedence over a folder name, and a tender with neither leaves
        /// the state unchanged.
        /// </summary>
        internal void DoDownload()
        {
            if (OperationManager.Instance.IsOperationRunning == false && HasTender == true && State == States.NoFiles)
            {
                if (Tender.SourceArchiveName != null)
                {
                    // The suffix check is case-sensitive. For example, "offers.pkcs7" takes the
                    // decrypt-and-unzip path, while "offers.zip" or "offers.PKCS7" take the zip
                    // path.
                    if (Tender.SourceArchiveName.Name.EndsWith(".pkcs7"))
                    {
                        if (_decryptAndUnzipOperation == null)
                        {
                            _decryptAndUnzipOperation = new DecryptAndUnzipOperation();
                        }

                        _decryptAndUnzipOperation.Tender = Tender;

                        // Downloading is set before the asynchronous start, so listeners see it
                        // for the whole run; the completion callback then moves the state on.
                        State = States.Downloading;
                        OperationManager.Instance.ExecuteOperation(_decryptAndUnzipOperation, EndDownloadDecryptAndUnzip);
                    }
                    else
                    {
                        if (_zipOperation == null)
                        {
                            _zipOperation = new ZipOperation();
                        }

                        _zipOperation.Tender = Tender;

                        State = States.Downloading;
                        OperationManager.Instance.ExecuteOperation(_zipOperation, EndDownload);
                    }
                }
                else if (Tender.SourceFolderName != null)
                {
                    if (_collectAndUnzipOperation == null)
                    {
                        _collectAndUnzipOperation = new CollectAndUnzipOperation();
                    }

                    _collectAndUnzipOperation.Tender = Tender;

                    State = States.Downloading;
                    OperationManager.Instance.ExecuteOperation(_collectAndUnzipOperation, EndDownload);
                }
            }
        }

        /// <summary>
        /// Callback for the zip and collect operations. OperationManager clears its running flag
        /// before calling back, so the chained DoDecryption passes its own guard. On error, the
        /// state returns to NoFiles so that the download can be started again.
        /// </summary>
        private void EndDownload(bool hasError)
        {
            if (hasError == false)
            {
                State = States.Downloaded;

                DoDecryption();
            }
            else
            {
                State = States.NoFiles;
            }
        }

        /// <summary>
        /// Callback for the .pkcs7 path. A successful run that still needs a certificate is treated
        /// like a retryable stop, not as finished.
        /// </summary>
        private void EndDownloadDecryptAndUnzip(bool hasError)
        {
            if (hasError == false)
            {
                // es wird wohl ein Zertifikat benötigt
                if (_decryptAndUnzipOperation.IsCertificateRequired == true)
                {
                    // NoFiles must be set before the dialog, because DoDownload below accepts only
                    // that state; if the user cancels, the tender stays in NoFiles.
                    State = States.NoFiles;

                    var certificateWindow = new CertificateWindow 
                        { 
                        Owner = Application.Current.MainWindow, 
                        Recipients = _decryptAndUnzipOperation.Recipients 
                    };
                    if (certificateWindow.ShowDialog() == true)
                    {
                        // The chosen certificate is added to the same cached operation that
                        // DoDownload reuses, so the retry runs with every certificate added so
                        // far.
                        _decryptAndUnzipOperation.Certificates.Add(certificateWindow.Certificate);

                        DoDownload();
                    }
                }
                else
                {
                    State = States.Downloaded;
                    DoDecryption();
                }
            }
            else
            {
                State = States.NoFiles;
            }
        }

        /// <summary>
        /// Runs only from Downloaded with no operation running; in any other case the call does
        /// nothing.
        /// </summary>
        internal void DoDecryption()
        {
            if (OperationManager.Instance.IsOperationRunning == false && HasTender == true && State == States.Downloaded)
            {
                if (_decryptOperation == null)
                {
                    _decryptOperation = new DecryptOperation();
                }

                _decryptOperation.Tender = Tender;

                State = States.Decrypting;
                OperationManager.Instance.ExecuteOperation(_decryptOperation, EndDecryption);
            }
        }

        /// <summary>
        /// Callback after decryption. The report is built first, on success and on error alike, so
        /// it reflects whatever was decrypted.
        /// </summary>
        private void EndDecryption(bool hasError)
        {
            #region Report added

            try
            {
                // schreibe den buildin-report-html
                string filename = UncPath.Unc(Path.Combine(Tender.TargetDirectory, Tender.BiCode + "_Report.xml"));
                TenderWriter writer = new TenderWriter(Tender);
                writer.Write(filename);
                filename = writer.Transform(filename);

                // erzeuge formularinfo für buildin-report-html
                FormInfo form = new FormInfo(FormType.Report)
                    {
                        Title = CodeBehindLanguageManager.Instance["Form_Report_Title"],
                        Description = CodeBehindLanguageManager.Instance["Form_Report_Description"],
                        LocalUri = filename,
                    };

                // Any earlier report form is removed first, so repeated decryptions leave exactly
                // one report entry.
                FormManager.Instance.Remove(FormType.Report);
                FormManager.Instance.Add(form);
            }
            catch (Exception ex)
            {
                // A failed report only shows a warning; the state handling below still runs.
                MessageBoxFactory.ShowWarningBox("Report generation", Deployment.GetDataDirectory() + " " + ex.Message);
            }

            #endregion

            if (hasError == false)
            {
                // es wird wohl ein Zertifikat benötigt
                if (_decryptOperation.IsCertificateRequired == true)
                {
                    // The state returns to Downloaded so that the retry in DoDecryption passes its
                    // guard; if the dialog is cancelled, the tender stays there.
                    State = States.Downloaded;

                    var certificateWindow = new CertificateWindow
                    {
                        Owner = Application.Current.MainWindow,
                        Recipients = _decryptOperation.Recipients
                    };
                    if (certificateWindow.ShowDialog() == true)
                    {
                        _decryptOperation.Certificates.Add(certificateWindow.Certificate);

                        DoDecryption();
                    }
                }
                else
                {
                    State = States.Decrypted;
                }
            }
            else
            {
                // An error also leaves the tender in Downloaded, which allows a new decryption
                // attempt.
                State = States.Downloaded;
            }
        }


        /// <summary>
        /// Returns true only when the tender was applied. It is refused while an operation runs. An
        /// existing target directory is applied only if the user agrees and its contents are moved
        /// into a backup subfolder. A No answer or a failed backup returns false and keeps the old
        /// tender.
        /// </summary>
        internal bool SetTender(TenderInfo tender)
        {
            bool result = false;
            if (OperationManager.Instance.IsOperationRunning == false)
            {

                if (Directory.Exists(tender.TargetDirectory.Unc()) == true)
                {
                    if (MessageBoxFactory.ShowWarningBox(CodeBehindLanguageManager.Instance["Tender_DirectoryExists_Caption"], CodeBehindLanguageManager.Instance["Tender_DirectoryExists_Text"], MessageBoxButton.YesNo, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                    {
                        try
                        {
                            string backup = "_Stand ";

                            int counter = 0;
                            string directoryFullName;
                            do
                            {
                                // Builds TargetDirectory, a separator, "_Stand " and the counter.
                                // Example: for target C:\T, it tries "C:\T\_Stand 1", then
                                // "C:\T\_Stand 2", and so on until a free name is found.
                                directoryFullName = string.Format("{0}{3}{2}{1}", tender.TargetDirectory, ++counter, backup, Path.DirectorySeparatorChar);
                                if (Directory.Exists(directoryFullName.Unc()) == true)
                                {
                                    // Once "_Stand 1" through "_Stand 1001" all exist, the
                                    // exception is caught below and reported as a failed backup.
                                    if (counter > 1000)
                                    {
                                        throw new Exception();
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            } while (true);

                            // create "Backup" orginal folder
                            Directory.CreateDirectory(directoryFullName.Unc());

                            // move all files and directories into this folder
                            foreach (var item in Directory.GetFileSystemEntries(tender.TargetDirectory.Unc()))
                            {
                                // Entries that begin with "_Stand " stay where they are, so
                                // earlier backups and the new folder are not moved into the new
                                // folder. Directory.Move handles both the files and the
                                // subdirectories.
                                if (!Path.GetFileName(item).StartsWith(backup))
                                {
                                    Directory.Move(item, Path.Combine(directoryFullName, Path.GetFileName(item)).Unc());
                                }
                            }

                            // The tender is applied only after every entry has moved; the setter
                            // resets the state to NoFiles.
                            Tender = tender;
                            result = true;
                        }
                        catch (Exception)
                        {
                            MessageBoxFactory.ShowWarningBox(CodeBehindLanguageManager.Instance["Tender_BackupFailed_Title"], CodeBehindLanguageManager.Instance["Tender_BackupFailed_Text"]);
                        }
                    }
                }
                else
                {
                    Tender = tender;
                    result = true;
                }
            }
            else
            {
                MessageBoxFactory.ShowInfoBox(CodeBehindLanguageManager.Instance["Tender_Change_Title_OperationRunning"], CodeBehindLanguageManager.Instance["Tender_Change_Text_OperationRunning"]);
            }

            return result;
        }

        /// <summary>
        /// The handler is copied to a local before the null check and the call.
        /// </summary>
        private void OnStateChanged(object sender, StateChangedEventArgs e)
        {
            EventHandler<StateChangedEventArgs> handler = StateChanged;
            handler?.Invoke(sender, e);
        }
    }

    #endregion Classes

    #region Classes

    /// <summary>
    /// Carries the state that has just been entered.
    /// </summary>
    internal class StateChangedEventArgs : EventArgs
    {
        #region Properties

        public MainManager.States State { get; }

        #endregion Properties

        #region Constructors

        /// <param name="state"></param>
        public StateChangedEventArgs(MainManager.States state)
        {
            State = state;
        }

        #endregion Constructors
    }

    #endregion Classes
}
