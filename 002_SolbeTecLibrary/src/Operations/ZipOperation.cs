/*
 * Extracts a tender's zip archive into UnzipTargetDirectory and builds a DocumentInfo for every
 * file entry, with matching paths under DecryptTargetDirectory and VerifyTargetDirectory.
 * _documents maps a folder key to the collection that receives files below it. The tender's BiCode
 * maps to Tender.Documents, and each directory entry that IsOffer accepts adds an offer, reused
 * from Tender.Offers by name or newly created, under its trimmed name. Every path built from an
 * entry name goes through CombineWithinDirectory, which rejects names that resolve outside the
 * target folder. Progress is reported through one ZipOperationInfo, and the outcome through
 * CompletionMethod.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using SolbeTec.Cryptography.Utilities;
using SolbeTec.Library.Entities;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System.Linq;

namespace SolbeTec.Library.Operations
{
    #region ZipOperation


    public class ZipOperation : BaseOperation<ZipOperationInfo>
    {
        #region Add-On-Repository

        private readonly ZipOperationInfo _zipOperationInfo = new ZipOperationInfo();
        private readonly Dictionary<string, DocumentInfoCollection> _documents = new Dictionary<string, DocumentInfoCollection>(2);

        #endregion Add-On-Repository

        public TenderInfo Tender { get; set; }

        protected override void ExecuteInternal(AsyncOperation asyncOp)
        {
            var exceptionThrown = default(Exception);
            Thread.Sleep(250);
            // The map is rebuilt on each run; the BiCode key is the fallback for files outside
            // every offer folder.
            _documents.Clear();
            _documents.Add(Tender.BiCode, Tender.Documents);

            try
            {
                _zipOperationInfo.OperationCaption = @"Entpacken...";
                _zipOperationInfo.OperationDetail = @"Entpacken wird vorbereitet.";
                ProgressMethod(_zipOperationInfo, 0, asyncOp);
                // One 4096-byte buffer is reused for copying every entry.
                var buffer = new byte[4096];

                // SourceArchiveName is set only by TenderInfo.Create, so the tender must come from
                // that factory.
                using var archive = new ZipFile(UncPath.Unc(Tender.SourceArchiveName.FullName));
                var archiveCount = Convert.ToInt32(archive.Count);
                for (var i = 0; i < archiveCount; i++)
                {
                    _zipOperationInfo.OperationDetail = archive[i].Name;

                    if (archive[i].IsDirectory)
                    {
                        if(IsOffer(archive[i].Name))
                        {
                            // Separators are trimmed from both ends, so "E1 Firma/" becomes "E1
                            // Firma". A nested "E1 Firma/Nebenangebot/" also passes IsOffer and
                            // becomes its own offer, "E1 Firma/Nebenangebot".
                            var offerName = archive[i].Name.Trim(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar});
                            // This check keeps Dictionary.Add from throwing when a directory entry
                            // repeats or matches an existing offer.
                            if (!_documents.ContainsKey(offerName))
                            {
                                var offerInfo = Tender.Offers.ToList().Find(x => x.Name.Equals(offerName));
                                if (offerInfo == null)
                                {
                                    offerInfo = new OfferInfo
                                    {
                                        Name = offerName
                                    };
                                    Tender.Offers.Add(offerInfo);
                                }
                                _documents.Add(offerInfo.Name, offerInfo.Documents);
                            }
                        }
                        // Every directory entry is created on disk, whether or not it is an offer,
                        // so the extracted tree mirrors the archive.
                        var directoryName = UncPath.Unc(CombineWithinDirectory(Tender.UnzipTargetDirectory, archive[i].Name));
                        if (!Directory.Exists(directoryName))
                        {
                            Directory.CreateDirectory(directoryName);
                        }
                    }
                    else
                    {
                        var cmsInfo = new DocumentInfo
                        {
                            EncryptedFileInfo = new FileInfo(UncPath.Unc(CombineWithinDirectory(Tender.UnzipTargetDirectory, archive[i].Name))),
                            UnencryptedFileInfo = new FileInfo(UncPath.Unc(CombineWithinDirectory(Tender.DecryptTargetDirectory, archive[i].Name))),
                            UnsignedFileInfo = archive[i].Name.EndsWith(".pkcs7")
                                ? new FileInfo(UncPath.Unc(CombineWithinDirectory(Tender.VerifyTargetDirectory, archive[i].Name.Replace(".pkcs7", string.Empty))))
                                : new FileInfo(UncPath.Unc(CombineWithinDirectory(Tender.VerifyTargetDirectory, archive[i].Name)))

                        };
                        // The parent folder is created here too, because an archive need not list
                        // a directory entry before the files in it.
                        if (!Directory.Exists(UncPath.Unc(cmsInfo.EncryptedFileInfo.DirectoryName)))
                        {
                            Directory.CreateDirectory(UncPath.Unc(cmsInfo.EncryptedFileInfo.DirectoryName));
                        }
                        // Both streams are disposed after each entry, and File.Create overwrites
                        // any earlier file at that path.
                        using (var inputStream = archive.GetInputStream(archive[i]))
                        using (var outputStream = File.Create(UncPath.Unc(cmsInfo.EncryptedFileInfo.FullName)))
                        {
                            StreamUtils.Copy(inputStream, outputStream, buffer);
                        }
                        var found = false;
                        _zipOperationInfo.OperationDetail = cmsInfo.EncryptedFileInfo.FullName;
                        // The longest key whose folder holds the entry wins, e.g. "E1 Firma/a.pdf"
                        // goes to key "E1 Firma" and "E1 Firma/Nebenangebot/b.pdf" to
                        // "E1 Firma/Nebenangebot".
                        foreach (var key in _documents.Keys.OrderByDescending(k => k.Length))
                        {
                            // Zip entry names use "/" as the separator, so the key plus "/"
                            // matches only whole folder names.
                            if (archive[i].Name.StartsWith(key + "/", StringComparison.Ordinal))
                            {
                                _documents[key].Add(cmsInfo);
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            _documents[Tender.BiCode].Add(cmsInfo);
                        }
                    }

                    // Integer percentage based on the index: 5 entries report 0, 20, 40, 60 and
                    // 80, then 100 after the loop.
                    ProgressMethod(_zipOperationInfo, i * 100 / archiveCount, asyncOp);
                }
                // Empty "/Nebenangebot" offers are removed from both the map and Tender.Offers.
                // ToList snapshots the keys first because the loop removes from _documents, and
                // Single expects exactly one offer with that name.
                foreach (var key in _documents.Where(kv => kv.Value.Count == 0 && kv.Key.EndsWith("/Nebenangebot")).Select(kv => kv.Key).ToList())
                {
                    _documents.Remove(key);
                    Tender.Offers.Remove(Tender.Offers.Single(o => o.Name == key));
                }
                ProgressMethod(_zipOperationInfo, 100, asyncOp);
            }
            catch (Exception exception)
            {
                exceptionThrown = exception;
            }
            finally
            {
                // CompletionMethod runs once, with null when the archive was fully processed.
                CompletionMethod(exceptionThrown, false, asyncOp);
            }
        }

        /// <summary>
        /// Returns base plus entry unresolved, but only after checking the resolved path. With base
        /// "T/Entpackt", "E1 Firma/a.pdf" passes, while "../x.pdf" resolves to "T/x.pdf" and throws
        /// InvalidDataException. An empty base is checked against the current directory, and the
        /// comparison ignores case.
        /// </summary>
        private static string CombineWithinDirectory(string baseDirectory, string entryName)
        {
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory).TrimEnd(separators);
            var combined = Path.Combine(baseDirectory ?? string.Empty, entryName);
            var fullPath = Path.GetFullPath(string.IsNullOrEmpty(combined) ? "." : combined);
            // The second test admits an entry that resolves to the root folder itself, such as
            // "./".
            if (!fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(fullPath.TrimEnd(separators), root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Der Archiveintrag liegt außerhalb des Zielordners: " + entryName);
            }
            return combined;
        }

        internal static bool IsOffer(string text)
        {
            var result = false;
            // Requires "E", one or more digits and one whitespace character at the start: "E12
            // Firma" matches, while "E12Firma" and "XE1 Firma" don't.
            var regularExpression = new Regex(@"^E[0-9]+\s{1}.*$", RegexOptions.None);
            if (regularExpression.Matches(text.Trim(new [] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar })).Count>0)
            {
                result = true;
            }
            return result;
        }
    }


    #endregion ZipOperation
}
