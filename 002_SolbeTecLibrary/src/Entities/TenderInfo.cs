/*
 * Describes one tender being processed: its source (a zip archive or a folder), its identifying
 * code and lot number, and the output folders derived from them. Instances come only from Create
 * or CreateFromFolder, because the constructor is private. Create sets SourceArchiveName first;
 * its setter runs ParseBiCode to fill BiCode and PartNumber, and Create then picks TargetDirectory
 * from the archive's file name. UnzipTargetDirectory, DecryptTargetDirectory and
 * VerifyTargetDirectory are subfolders of TargetDirectory that ZipOperation uses to build each
 * document's paths, while Documents and Offers receive the documents it extracts.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SolbeTec.Library.Collections;

namespace SolbeTec.Library.Entities
{
    #region TenderInfo
    
    
    public class TenderInfo : INotifyPropertyChanged
    {
        #region Add-On-Repository

        private string _biCode;
        private string _partNumber;

        private FileInfo _sourceArchiveName;
        private string _targetDirectory;

        private string _title;
        private DirectoryInfo _sourceFolderName;

        #endregion Add-On-Repository

        #region Event-Handler

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Event-Handler

        #region Properties

        /// <summary>
        /// Documents and Offers are created once in the constructor and have no setter, so
        /// listeners can keep references to them.
        /// </summary>
        public DocumentInfoCollection Documents { get; }

        public OfferInfoCollection Offers { get; }

        public string BiCode
        {
            get => _biCode;

            private set
            {
                if (!Equals(value, _biCode))
                {
                    _biCode = value;
                    OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(BiCode)));
                }
            }
        }

        public string PartNumber
        {
            get => _partNumber;

            private set
            {
                if (!Equals(value, _partNumber))
                {
                    _partNumber = value;
                    OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(PartNumber)));
                }
            }
        }

        public FileInfo SourceArchiveName
        {
            get => _sourceArchiveName;
            private set
            {
                if (!Equals(value, _sourceArchiveName))
                {
                    // The value is stored before ParseBiCode runs because the parser reads
                    // SourceArchiveName.Name. Setting null skips parsing and leaves BiCode and
                    // PartNumber as they were. Their change events fire before this property's own
                    // event.
                    if ((_sourceArchiveName = value) != null)
                    {
                        ParseBiCode();
                    }
                    OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(SourceArchiveName)));
                }
            }
        }

        public DirectoryInfo SourceFolderName
        {
            get => _sourceFolderName;
            private set
            {
                if (!Equals(value, _sourceFolderName))
                {
                    _sourceFolderName = value;
                    OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(SourceFolderName)));
                }
            }
        }

        public string TargetDirectory
        {
            get => _targetDirectory;

            private set
            {
                if (!Equals(value, _targetDirectory))
                {
                    _targetDirectory = value;
                    OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(TargetDirectory)));
                }
            }
        }

        public string Title
        {
            get => _title;

            set
            {
                if (!Equals(value, _title))
                {
                    _title = value;
                    OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(Title)));
                }
            }
        }

        public string UnzipTargetDirectory
        {
            get
            {
                // An unset TargetDirectory yields an empty string rather than a relative
                // "Entpackt" path; the two properties below follow the same rule.
                string result = string.Empty;
                if (!string.IsNullOrEmpty(TargetDirectory))
                {
                    result = Path.Combine(TargetDirectory, "Entpackt");
                }
                return result;
            }
        }

        public string DecryptTargetDirectory
        {
            get
            {
                string result = string.Empty;

                if (!string.IsNullOrEmpty(TargetDirectory))
                {
                    result = Path.Combine(TargetDirectory, "Entschlüsselt");
                }
                return result;
            }
        }

        public string VerifyTargetDirectory
        {
            get
            {
                string result = string.Empty;
                if (!string.IsNullOrEmpty(TargetDirectory))
                {
                    result = Path.Combine(TargetDirectory, "Unsigniert");
                }
                return result;
            }
        }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Private, so every instance goes through one of the factory methods below.
        /// </summary>
        private TenderInfo()
        {
            Offers = new OfferInfoCollection();
            Documents = new DocumentInfoCollection();
        }

        #endregion Constructor

        #region Static Methods

        public static TenderInfo Create(string sourceFilename, string defaultFolder)
        {
            // The initializer assigns SourceArchiveName, which parses BiCode and PartNumber, so
            // both are ready before the target path is built.
            TenderInfo result = new TenderInfo
            {
                SourceArchiveName = new FileInfo(sourceFilename)
            };
            // Only the archive's file name, without folder or extension, chooses the branch below.
            var tenderTitle = Path.GetFileNameWithoutExtension(sourceFilename);

            // A title containing "Nachweise_" anywhere, in any letter case, goes under "<BiCode>
            // Bewerbung", optionally with lot and subfolder levels.
            if (!string.IsNullOrEmpty(tenderTitle) && (tenderTitle.IndexOf(@"Nachweise_", StringComparison.InvariantCultureIgnoreCase) > -1))
            {
                var tenderDirectoryPath = Path.Combine(defaultFolder, result.BiCode+" Bewerbung");
                var lotIndicatorWord = "_Los";
                // This "_Los" search is case-sensitive, unlike the "Nachweise_" test.
                var lotIndicatorIndex = tenderTitle.IndexOf(lotIndicatorWord, StringComparison.InvariantCulture);
                if (lotIndicatorIndex > -1)
                {
                    lotIndicatorIndex += lotIndicatorWord.Length;
                    // Lot text runs from after "_Los" to the next underscore or the name's end,
                    // e.g. "x_Los3_Teil" gives "Los 3" and subfolder "Teil", "x_Los3" gives "Los 3".
                    var lotNrEndPosition = tenderTitle.IndexOf("_", lotIndicatorIndex, StringComparison.InvariantCulture);
                    if (lotNrEndPosition < 0)
                    {
                        lotNrEndPosition = tenderTitle.Length;
                    }
                    if (lotNrEndPosition > -1)
                    {
                        tenderDirectoryPath = Path.Combine(tenderDirectoryPath, "Los " + tenderTitle.Substring(lotIndicatorIndex, lotNrEndPosition - lotIndicatorIndex));
                        // A subfolder is added only for a non-empty remainder after the
                        // underscore; "x_Los3_" adds none.
                        if ((tenderTitle.Length - (lotNrEndPosition + 1)) > 0)
                        {
                            tenderDirectoryPath = Path.Combine(tenderDirectoryPath, tenderTitle.Substring(lotNrEndPosition + 1));
                        }
                    }
                }

                result.TargetDirectory = tenderDirectoryPath;
            }
            else if (!string.IsNullOrEmpty(tenderTitle) && tenderTitle.StartsWith(@"komplett_d", StringComparison.InvariantCultureIgnoreCase))
            {
                var tenderDirectoryPath = Path.Combine(defaultFolder, result.BiCode + @" Öffnung");
                if (!string.IsNullOrEmpty(result.PartNumber))
                {
                    tenderDirectoryPath = Path.Combine(tenderDirectoryPath, @"Los " + result.PartNumber);
                }
                result.TargetDirectory = tenderDirectoryPath;
            }
            else
            {
                // Any other name uses a folder named after BiCode itself. When ParseBiCode found
                // no single match, that is the archive name without ".zip".
                result.TargetDirectory = Path.Combine(defaultFolder, result.BiCode);
            }
            return result;
        }

        public static TenderInfo CreateFromFolder(string sourceFolder, string defaultFolder, string identCode, string partNumber)
        {
            // Code and lot come from the caller without parsing, and SourceArchiveName stays null.
            // The folder layout matches the "komplett_d" branch of Create.
            TenderInfo result = new TenderInfo
            {
                BiCode = identCode,
                PartNumber = partNumber,
                SourceFolderName = new DirectoryInfo(sourceFolder)
            }; 
            var tenderDirectoryPath = Path.Combine(defaultFolder, result.BiCode + @" Öffnung");
            if (!string.IsNullOrEmpty(result.PartNumber))
            {
                tenderDirectoryPath = Path.Combine(tenderDirectoryPath, @"Los " + result.PartNumber);
            }
            result.TargetDirectory = tenderDirectoryPath;
            return result;
        }

        #endregion

        #region private methods

        private void ParseBiCode()
        {
            // Matches "D" (either case) followed by one or more groups of nine digits, then any
            // number of "_digits" groups.
            var regex = new Regex(@"D([0-9]{9})+(_[0-9]+)*", RegexOptions.IgnoreCase);
            var matches = regex.Matches(SourceArchiveName.Name);

            // Only a single match is used; zero or several matches fall back to the file name
            // below.
            if (matches.Count == 1)
            {
                var bicode = matches[0].Value;
                // For the match "D123456789_2_3", BiCode becomes "D123456789". The scan below
                // stops at the second underscore, so PartNumber becomes "2".
                if (bicode.Contains('_'))
                {
                    var index = bicode.IndexOf('_');
                    BiCode = bicode.Substring(0, index);
                    index++;
                    var maxIndex = bicode.Length;
                    for (var i = index; i < bicode.Length; i++)
                    {
                        if (!char.IsDigit(bicode[i]))
                        {
                            maxIndex = i;
                            break;
                        }
                    }
                    PartNumber = bicode.Substring(index, maxIndex - index);
                }
                else
                {
                    BiCode = matches[0].Value;
                    // A match without a lot suffix clears any earlier PartNumber.
                    PartNumber = null;
                }
            }
            else
            {
                // Replace is case-sensitive and removes every ".zip" occurrence: "Angebot.zip"
                // gives "Angebot", but "Angebot.ZIP" stays as it is. PartNumber is left untouched
                // here.
                BiCode = SourceArchiveName.Name.Replace(".zip", string.Empty);
            }
        }
        
        
        #endregion

        #region OnPropertyChanged

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(sender, e);
        }

        #endregion OnPropertyChanged
    }
    
    
    #endregion TenderInfo
}
