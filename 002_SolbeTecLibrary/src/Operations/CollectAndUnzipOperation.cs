/*
 * Collects the tender's zip archives from its source folder and extracts them, making a record for
 * every extracted file. Each record is sorted into an offer's document collection or into the
 * tender's own. ExecuteInternal filters archives by name and optional part number. It then decides
 * per archive whether it is a new-style archive holding one offer (IsNewOffer) or an old-style one
 * whose offer directories are recognized by IsOffer. Every target path is built through
 * CombineWithinDirectory, which rejects entries that resolve outside their base folder. Progress
 * is posted after each entry using one shared info object, and any exception is captured and
 * delivered with the completion, which is always posted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SolbeTec.Cryptography.Utilities;
using SolbeTec.Library.Entities;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace SolbeTec.Library.Operations
{
    public class CollectAndUnzipOperation : BaseOperation<CollectAndUnzipOperationInfo>
    {
        public TenderInfo Tender { get; set; }

        /// <summary>
        /// One instance is reused for every progress post of the run, so its caption and detail are
        /// overwritten as work proceeds.
        /// </summary>
        private readonly CollectAndUnzipOperationInfo _collectAndUnzipOperationInfo =
            new CollectAndUnzipOperationInfo();

        /// <summary>
        /// Maps an offer name, or the tender's BiCode, to the collection that receives the
        /// documents found for it; rebuilt at the start of each run.
        /// </summary>
        private readonly Dictionary<string, DocumentInfoCollection> _documents =
            new Dictionary<string, DocumentInfoCollection>(2);

        protected override void ExecuteInternal(AsyncOperation asyncOp)
        {
            Exception exception = null;
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

            System.Threading.Thread.Sleep(250);

            _documents.Clear();
            // The tender's own collection is registered first and is the fallback for files that
            // no offer claims.
            _documents.Add(Tender.BiCode, Tender.Documents);

            try
            {
                _collectAndUnzipOperationInfo.OperationCaption = "Entpacken...";
                _collectAndUnzipOperationInfo.OperationDetail = "Entpacken wird vorbereitet.";
                ProgressMethod(_collectAndUnzipOperationInfo, 0, asyncOp);

                // Only the top folder is searched, for zip files whose names contain the BiCode
                // anywhere.
                var files = Directory.GetFiles(UncPath.Unc(Tender.SourceFolderName.FullName), "*" + Tender.BiCode + "*.zip",
                    SearchOption.TopDirectoryOnly);

                // Thrown inside the try, so it reaches the caller as the completion's error
                // instead of escaping the worker thread.
                if (files.Length == 0)
                    throw new FileNotFoundException("Fehler: Keine Angebots-Dateien gefunden.");

                Regex regex = null;

                // With a part number, an archive is taken only if its base name holds "los
                // <number>" followed by a non-alphanumeric character or the name's end, so part 1
                // does not also match part 12.
                if (!string.IsNullOrEmpty(Tender.PartNumber))
                    regex = new Regex(@"\blos " + Tender.PartNumber + @"(?![a-z0-9])",
                        RegexOptions.IgnoreCase);

                for (var j = 0; j < files.Length; j++)
                {
                    var fn = files[j];

                    // ignore komplett_d or archiv_d zip files
                    if (Path.GetFileName(fn).StartsWith("komplett_d", StringComparison.InvariantCultureIgnoreCase) ||
                        Path.GetFileName(fn).StartsWith("archiv_d", StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    // Reduces the path to the base file name, e.g. a path ending in 'Angebot D
                    // 1.zip' gives 'Angebot D 1'; this name is what the part filter checks and is
                    // the offer key for new-style archives.
                    var slashIndex = fn.LastIndexOfAny(separators);
                    if (slashIndex >= 0)
                        fn = fn.Substring(slashIndex + 1);
                    var dotIndex = fn.LastIndexOf('.');
                    if (dotIndex > 0)
                        fn = fn.Substring(0, dotIndex);

                    if (regex != null && regex.Matches(fn).Count == 0)
                        continue;

                    // The using declaration disposes the archive at the end of this loop
                    // iteration; ZipFile.Count is a long, so Convert.ToInt32 throws if it does not
                    // fit.
                    using var archive = new ZipFile(UncPath.Unc(files[j]));
                    var count = Convert.ToInt32(archive.Count);

                    // A new-style archive holds one offer named after the archive and extracts
                    // into a folder of that name; an old-style one extracts straight into the
                    // target directory.
                    var newOfferFlg = IsNewOffer(files[j]);
                    string baseUnzipFolder;
                    if (newOfferFlg)
                    {
                        // An existing offer of the same name is reused so Tender.Offers gets no
                        // duplicate; its Documents collection is what gets filled.
                        if (!_documents.ContainsKey(fn))
                        {
                            OfferInfo o = Tender.Offers.ToList().Find(x => x.Name.Equals(fn));
                            if (o == null)
                            {
                                o = new OfferInfo { Name = fn };
                                Tender.Offers.Add(o);
                            }

                            _documents.Add(o.Name, o.Documents);
                        }
                        baseUnzipFolder = fn;
                        var fp = UncPath.Unc(Path.Combine(Tender.UnzipTargetDirectory, baseUnzipFolder));
                        if (!Directory.Exists(fp))
                        {
                            Directory.CreateDirectory(fp);
                        }
                    }
                    else
                    {
                        baseUnzipFolder = "";
                    }

                    for (var i = 0; i < count; i++)
                    {
                        var buf = new byte[4096];
                        _collectAndUnzipOperationInfo.OperationDetail = archive[i].Name;

                        if (archive[i].IsDirectory)
                        {
                            // Old-style archives define offers by directories named like "E3 ...";
                            // key and offer name are the entry name trimmed of slashes.
                            var offerName = archive[i].Name.Trim(separators);
                            // Offers come from directory entries only in old-style archives, and
                            // each name is registered once even if several archives list it.
                            if (!newOfferFlg &&
                                IsOffer(archive[i].Name) &&
                                !_documents.ContainsKey(offerName))
                            {
                                OfferInfo o = Tender.Offers.ToList().Find(x => x.Name.Equals(offerName));
                                if (o == null)
                                {
                                    o = new OfferInfo { Name = offerName };
                                    Tender.Offers.Add(o);
                                }

                                _documents.Add(o.Name, o.Documents);
                            }

                            // The directory is created for every directory entry, offer or not.
                            var fp = UncPath.Unc(CombineWithinDirectory(Path.Combine(Tender.UnzipTargetDirectory, baseUnzipFolder), archive[i].Name));
                            if (!Directory.Exists(fp))
                            {
                                Directory.CreateDirectory(fp);
                            }
                        }
                        else
                        {
                            // The extracted file goes under UnzipTargetDirectory, while the
                            // decrypted and verified paths are only planned here under their own
                            // targets. The verified name has '.pkcs7' removed, e.g. 'E1
                            // Firma/Preise.pdf.pkcs7' becomes 'E1 Firma/Preise.pdf'.
                            var doc = new DocumentInfo
                            {
                                EncryptedFileInfo =
                                    new FileInfo(UncPath.Unc(CombineWithinDirectory(Path.Combine(Tender.UnzipTargetDirectory, baseUnzipFolder), archive[i].Name))),
                                UnencryptedFileInfo =
                                    new FileInfo(UncPath.Unc(CombineWithinDirectory(Path.Combine(Tender.DecryptTargetDirectory, baseUnzipFolder), archive[i].Name))),
                                UnsignedFileInfo = archive[i].Name.EndsWith(".pkcs7")
                                    ? new FileInfo(UncPath.Unc(CombineWithinDirectory(Path.Combine(Tender.VerifyTargetDirectory, baseUnzipFolder),
                                        archive[i].Name.Replace(".pkcs7", string.Empty))))
                                    : new FileInfo(UncPath.Unc(CombineWithinDirectory(Path.Combine(Tender.VerifyTargetDirectory, baseUnzipFolder), archive[i].Name)))
                            };

                            // Needed because an archive may list a file without a directory entry
                            // for its folder before it.
                            var directoryName = UncPath.Unc(doc.EncryptedFileInfo.DirectoryName);

                            if (!Directory.Exists(directoryName))
                                Directory.CreateDirectory(directoryName);

                            // File.Create overwrites a file of the same name left by an earlier
                            // run or archive.
                            using (var input = archive.GetInputStream(archive[i]))
                            using (var output = File.Create(UncPath.Unc(doc.EncryptedFileInfo.FullName)))
                                StreamUtils.Copy(input, output, buf);
                            var found = false;

                            _collectAndUnzipOperationInfo.OperationDetail = doc.EncryptedFileInfo.FullName;

                            // In a new-style archive the document belongs to the collection keyed
                            // by the archive's base name.
                            if (!string.IsNullOrEmpty(baseUnzipFolder))
                            {
                                foreach (var key in _documents.Keys)
                                {
                                    if (key == baseUnzipFolder)
                                    {
                                        _documents[key].Add(doc);
                                        found = true;
                                        break;
                                    }
                                }
                            }

                            if (!found)
                            {
                                // Otherwise the longest offer key whose folder holds the entry
                                // wins, so a nested "E1 Firma/Nebenangebot" gets its own files.
                                foreach (var key in _documents.Keys.OrderByDescending(k => k.Length))
                                {
                                    // The trailing slash keeps 'E1 Firma' from claiming 'E1
                                    // Firma2/a.pdf'; entry names use '/', while keys are directory
                                    // names trimmed of slashes.
                                    if (archive[i].Name.StartsWith(key + "/", StringComparison.Ordinal))
                                    {
                                        _documents[key].Add(doc);
                                        found = true;
                                        break;
                                    }
                                }

                                if (!found)
                                {
                                    // No offer folder contains the entry, e.g. a file at the
                                    // archive's root, so it goes to the tender's collection.
                                    _documents[Tender.BiCode].Add(doc);
                                }
                            }
                        }
                        // Files done plus the share of this one, e.g. with 2 files, file j=1,
                        // entry i=5 of 10: (100 + 50) / 2 = 75.
                        ProgressMethod(_collectAndUnzipOperationInfo, (j * 100 + i * 100 / count) / files.Length, asyncOp);
                    }
                }

                // Empty nested 'Nebenangebot' offers are dropped from both the map and
                // Tender.Offers. ToList takes a snapshot because the dictionary cannot change
                // while it is being enumerated, and Single throws unless exactly one offer has
                // that name.
                foreach (var key in _documents.Where(kv => kv.Value.Count == 0 && kv.Key.EndsWith("/Nebenangebot")).Select(kv => kv.Key).ToList())
                {
                    _documents.Remove(key);
                    Tender.Offers.Remove(Tender.Offers.Single(o => o.Name == key));
                }

                ProgressMethod(_collectAndUnzipOperationInfo, 100, asyncOp);
            }
            catch (Exception ex)
            {
                // Any failure, including a rejected entry path, stops the run and is kept for the
                // completion.
                exception = ex;
            }
            finally
            {
                // Always reports not cancelled; documents added before a failure stay in their
                // collections.
                CompletionMethod(exception, false, asyncOp);
            }
        }

        /// <summary>
        /// Combines the base folder and an archive entry name, and returns the combined path only
        /// if its full path is the base itself or lies below it. The comparison is
        /// case-insensitive, after trailing separators are trimmed. For example, base 'C:\out' with
        /// entry '../x.pdf' resolves to 'C:\x.pdf' and throws InvalidDataException. A rooted entry
        /// also fails, since Path.Combine then returns the entry alone, and an empty base resolves
        /// as the current directory.
        /// </summary>
        private static string CombineWithinDirectory(string baseDirectory, string entryName)
        {
            var combined = Path.Combine(baseDirectory, entryName);
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullPath = Path.GetFullPath(string.IsNullOrEmpty(combined) ? "." : combined)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!fullPath.Equals(basePath, StringComparison.OrdinalIgnoreCase) &&
                !fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Ungültiger Pfad im Archiv: " + entryName);
            return combined;
        }

        /// <summary>
        /// True when the name, trimmed of slashes, starts with 'E', digits and one whitespace
        /// character: 'E3 Firma/' passes, while 'E3' and 'Los E3 x' do not. A nested directory such
        /// as 'E1 Firma/Nebenangebot/' also passes, which is how nested offer keys arise.
        /// </summary>
        private static bool IsOffer(string text)
        {
            var result = false;
            var regex = new Regex(@"^E[0-9]+\s{1}.*$");

            if (regex.Matches(text.Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).Count > 0)
                result = true;

            return result;
        }

        /// <summary>
        /// Looks at the file name only. Returns true for names starting with 'TNA D', 'Testdaten D'
        /// or 'Angebot D' in any case, or for names containing an uppercase 'E' followed by digits
        /// anywhere, e.g. 'Los 2 E12.zip'.
        /// </summary>
        private static bool IsNewOffer(string text)
        {
            var result = false;

            var lastIndex = text.LastIndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            if (lastIndex >= 0)
                text = text.Substring(lastIndex + 1);

            if (text.StartsWith("TNA D", StringComparison.InvariantCultureIgnoreCase))
                return true;

            if (text.StartsWith("Testdaten D", StringComparison.InvariantCultureIgnoreCase))
                return true;

            if (text.StartsWith("Angebot D", StringComparison.InvariantCultureIgnoreCase))
                return true;

            var regex = new Regex(@"E\d+");

            if (regex.Matches(text).Count > 0)
                result = true;

            return result;
        }
    }
}
