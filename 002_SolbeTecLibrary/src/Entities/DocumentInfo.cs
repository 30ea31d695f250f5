/*
 * Per-document state for CMS processing: the three file locations a document passes through
 * (extracted encrypted file, decrypted output, unsigned output), its encryption and signature
 * status, whether a certificate was needed, and its recipients. Each setter stores the value and
 * raises PropertyChanged only when it differs from the stored one. DocumentInfoCollection relies
 * on this to recompute Progress whenever EncryptedState or SignedState changes. ZipOperation fills
 * the three FileInfo properties when it extracts an entry. DecryptOperation hands the object to
 * CmsBroker.DecryptAndVerify and reads IsCertificateRequired and Recipients when that call throws.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.Pkcs;
using SolbeTec.Cryptography;

namespace SolbeTec.Library.Entities
{
    #region DocumentInfo


    public class DocumentInfo : ICmsInfo, INotifyPropertyChanged
    {
        #region Add-On-Repository

        /// <summary>
        /// RootHidden hides these fields' own nodes in the debugger display; for a collection such
        /// as _recipients, its elements are shown in place of the field.
        /// </summary>
        [DebuggerBrowsableAttribute(DebuggerBrowsableState.RootHidden)]
        private bool _certificateRequired;

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.RootHidden)]
        private EncryptionStatus _encryptedState;

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.RootHidden)]
        private SignatureStatus _signedState;

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.RootHidden)]
        private FileInfo _encryptedFile;

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.RootHidden)]
        private FileInfo _unencryptedFile;

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.RootHidden)]
        private FileInfo _unsignedFile;

        [DebuggerBrowsableAttribute(DebuggerBrowsableState.RootHidden)]
        private RecipientInfoCollection _recipients;

        #endregion Add-On-Repository

        #region Event-Handler

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Properties

        public bool IsCertificateRequired
        {
            get => _certificateRequired;
            set
            {
                // Assigning the value already held is a no-op, so repeated assignments of one
                // status raise no event.
                if (value != _certificateRequired)
                {
                    _certificateRequired = value;
                    OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(IsCertificateRequired)));
                }
            }
        }

        public EncryptionStatus EncryptedState
        {
            get => _encryptedState;
            set
            {
                if (value != _encryptedState)
                {
                    _encryptedState = value;
                    OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(EncryptedState)));
                }
            }
        }

        public SignatureStatus SignedState
        {
            get => _signedState;
            set
            {
                if (value != _signedState)
                {
                    _signedState = value;
                    OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(SignedState)));
                }
            }
        }

        public FileInfo EncryptedFileInfo
        {
            get => _encryptedFile;
            set
            {
                // FileInfo's Equals compares references, so a new FileInfo for the same path
                // counts as a change and raises the event. Assigning null over null raises
                // nothing.
                if (!Equals(value, _encryptedFile))
                {
                    _encryptedFile = value;
                    OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(EncryptedFileInfo)));
                }
            }
        }

        public FileInfo UnencryptedFileInfo
        {
            get => _unencryptedFile;
            set
            {
                if (!Equals(value, _unencryptedFile))
                {
                    _unencryptedFile = value;
                    OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(UnencryptedFileInfo)));
                }
            }
        }

        public FileInfo UnsignedFileInfo
        {
            get => _unsignedFile;
            set
            {
                if (!Equals(value, _unsignedFile))
                {
                    _unsignedFile = value;
                    OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(UnsignedFileInfo)));
                }
            }
        }

        public RecipientInfoCollection Recipients
        {
            get => _recipients;
            set
            {
                // Only a different collection instance counts as a change; nothing is raised for
                // the contents of the same instance.
                if (!Equals(value, _recipients))
                {
                    _recipients = value;
                    OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(Recipients)));
                }
            }
        }

        #endregion

        #region OnPropertyChanged

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The local copy makes the null check and the Invoke use the same delegate list.
            PropertyChangedEventHandler propertyChanged = PropertyChanged;
            propertyChanged?.Invoke(sender, e);
        }

        #endregion OnPropertyChanged
    } 
    #endregion DocumentInfo
}
