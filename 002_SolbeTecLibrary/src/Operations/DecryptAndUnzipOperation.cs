/*
 * Decrypts and verifies one tender archive through CmsBroker, then extracts the resulting zip and
 * sorts each extracted file into an offer's document collection or the tender's own. If decryption
 * fails and the document info reports that a certificate is required, the run ends without error.
 * In that case IsCertificateRequired is set and Recipients lists the recipient identifiers found,
 * so a caller can fill Certificates and start again. Extraction treats the archive as old-style:
 * offers come from directory entries, and every path goes through CombineWithinDirectory. Any
 * other exception is delivered with the completion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using SolbeTec.Cryptography;
using SolbeTec.Cryptography.Utilities;
using SolbeTec.Library.Entities;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace SolbeTec.Library.Operations
{
    public class DecryptAndUnzipOperation : BaseOperation<DecryptOperationInfo>
    {

        /// <summary>
        /// Maps an offer name, or the tender's BiCode, to its document collection; cleared and
        /// refilled each time decryption succeeds.
        /// </summary>
        private readonly Dictionary<string, DocumentInfoCollection> _documents =
            new Dictionary<string, DocumentInfoCollection>(2);
        
        /// <summary>
        /// Recipient identifiers gathered by the last run that needed a certificate, without
        /// duplicates; cleared when a run starts.
        /// </summary>
        private readonly List<SubjectIdentifier> _recipients = new List<SubjectIdentifier>();

        public List<SubjectIdentifier> Recipients
        {
            get { return _recipients; }
        }

        /// <summary>
        /// Its contents are added to a new CmsBroker at the start of every run.
        /// </summary>
        private readonly X509Certificate2Collection _certificates = new X509Certificate2Collection();
        
        public X509Certificate2Collection Certificates
        {
            get { return _certificates; }
        }

        public TenderInfo Tender { get; set; }

        public bool IsCertificateRequired { get; private set; }

        protected override void ExecuteInternal(AsyncOperation asyncOp)
        {
            Exception exception = null;
            var operationInfo = new DecryptOperationInfo();

            // Reset per run so a caller never reads the state of an earlier attempt.
            IsCertificateRequired = false;
            _recipients.Clear();

            var cmsBroker = new CmsBroker();

            cmsBroker.Certificates.AddRange(_certificates);

            try
            {
                operationInfo.OperationCaption = "Entschlüsseln...";
                operationInfo.OperationDetail = "Entschlüsselung wird vorbereitet";
                ProgressMethod(operationInfo, 0, asyncOp);

                // Fixed file names in TargetDirectory hold the intermediate and unsigned archives;
                // the unsigned path is the one opened for extraction below.
                var cmsInfo = new DocumentInfo
                {
                    EncryptedFileInfo = Tender.SourceArchiveName,
                    UnencryptedFileInfo = new FileInfo(UncPath.Unc(Path.Combine(Tender.TargetDirectory, "unenc_offer.zip.pkcs7"))),
                    UnsignedFileInfo = new FileInfo(UncPath.Unc(Path.Combine(Tender.TargetDirectory, "unsig_offer.zip")))
                };

                operationInfo.OperationDetail = cmsInfo.EncryptedFileInfo.FullName;

                try
                {
                    cmsBroker.DecryptAndVerify(cmsInfo);
                }
                catch (Exception)
                {
                    // Only a failure flagged as needing a certificate is absorbed; any other is
                    // rethrown with its stack and reaches the outer catch.
                    if (cmsInfo.IsCertificateRequired)
                    {
                        IsCertificateRequired = cmsInfo.IsCertificateRequired;
                        var recipientEnumerator = cmsInfo.Recipients.GetEnumerator();

                        while (recipientEnumerator.MoveNext())
                        {
                            var recipient = recipientEnumerator.Current;

                            // Compared by Value.Equals, so a recipient listed more than once is
                            // kept once.
                            if (_recipients.Find(subject => subject.Value.Equals(recipient.RecipientIdentifier.Value)) == null)
                            {
                                _recipients.Add(recipient.RecipientIdentifier);
                            }
                        }
                    }
                    else
                    {
                        throw;
                    }
                }

                // When a certificate is needed nothing is extracted and the completion carries no
                // error, so callers must check IsCertificateRequired.
                if (!cmsInfo.IsCertificateRequired)
                {
                    System.Threading.Thread.Sleep(250);

                    _documents.Clear();
                    _documents.Add(Tender.BiCode, Tender.Documents);

                    ProgressMethod(operationInfo, 0, asyncOp);

                    // Disposed at the end of this block; Count is a long, so Convert.ToInt32
                    // throws if it does not fit.
                    using var archive = new ZipFile(UncPath.Unc(cmsInfo.UnsignedFileInfo.FullName));
                    var count = Convert.ToInt32(archive.Count);

                    for (int i = 0; i < count; i++)
                    {
                        var buf = new byte[4096];
                        operationInfo.OperationDetail = archive[i].Name;

                        if (archive[i].IsDirectory)
                        {
                            var offerName = archive[i].Name.Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                            // Each offer name is registered once, and an existing OfferInfo of
                            // that name is reused so Tender.Offers gets no duplicate.
                            if (ZipOperation.IsOffer(archive[i].Name) && !_documents.ContainsKey(offerName))
                            {
                                OfferInfo o = Tender.Offers.ToList().Find(x => x.Name.Equals(offerName));
                                if (o == null)
                                {
                                    o = new OfferInfo();
                                    o.Name = offerName;
                                    Tender.Offers.Add(o);
                                }

                                _documents.Add(o.Name, o.Documents);
                            }

                            // Created for every directory entry, whether or not it is an offer.
                            var directoryName = UncPath.Unc(CombineWithinDirectory(Tender.UnzipTargetDirectory, archive[i].Name));

                            if (!Directory.Exists(directoryName))
                                Directory.CreateDirectory(directoryName);
                        }
                        else
                        {
                            // Files extract directly under UnzipTargetDirectory with no
                            // per-archive folder. The decrypted and verified paths are planned
                            // under their own targets, and '.pkcs7' is removed from the verified
                            // name.
                            var doc = new DocumentInfo
                            {
                                EncryptedFileInfo =
                                    new FileInfo(UncPath.Unc(CombineWithinDirectory(Tender.UnzipTargetDirectory, archive[i].Name))),
                                UnencryptedFileInfo =
                                    new FileInfo(UncPath.Unc(CombineWithinDirectory(Tender.DecryptTargetDirectory, archive[i].Name))),
                                UnsignedFileInfo = archive[i].Name.EndsWith(".pkcs7")
                                    ? new FileInfo(UncPath.Unc(CombineWithinDirectory(Tender.VerifyTargetDirectory,
                                        archive[i].Name.Replace(".pkcs7", string.Empty))))
                                    : new FileInfo(UncPath.Unc(CombineWithinDirectory(Tender.VerifyTargetDirectory, archive[i].Name)))
                            };

                            if (!Directory.Exists(UncPath.Unc(doc.EncryptedFileInfo.DirectoryName)))
                                Directory.CreateDirectory(UncPath.Unc(doc.EncryptedFileInfo.DirectoryName));

                            using (var input = archive.GetInputStream(archive[i]))
                            using (var output = File.Create(UncPath.Unc(doc.EncryptedFileInfo.FullName)))
                                StreamUtils.Copy(input, output, buf);
                            var found = false;

                            operationInfo.OperationDetail = doc.EncryptedFileInfo.FullName;

                            // Matching by prefix, longest key first, so a nested offer such as
                            // "E1 Firma/Nebenangebot" gets its own files.
                            foreach (var key in _documents.Keys.OrderByDescending(k => k.Length))
                            {
                                // A key matches when the entry name starts with it, with no
                                // separator required after it; the BiCode key takes part like any
                                // offer key.
                                if (archive[i].Name.StartsWith(key))
                                {
                                    _documents[key].Add(doc);
                                    found = true;
                                    break;
                                }
                            }

                            if (!found)
                            {
                                // Files under no offer folder, e.g. at the archive's root, go to
                                // the tender's own collection.
                                _documents[Tender.BiCode].Add(doc);
                            }
                        }
                        // Percent of entries done before this one, e.g. entry i=5 of 10 gives 50;
                        // the final 100 is posted after the cleanup below.
                        ProgressMethod(operationInfo, i * 100 / count, asyncOp);
                    }
                }

                // Empty nested 'Nebenangebot' offers are removed from the map and from
                // Tender.Offers; this also runs when extraction was skipped.
                foreach (var key in _documents.Where(kv => kv.Value.Count == 0 && kv.Key.EndsWith("/Nebenangebot")).Select(kv => kv.Key).ToList())
                {
                    _documents.Remove(key);
                    Tender.Offers.Remove(Tender.Offers.Single(o => o.Name == key));
                }

                ProgressMethod(operationInfo, 100, asyncOp);
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            finally
            {
                CompletionMethod(exception, false, asyncOp);
            }
        }

        /// <summary>
        /// Returns the combined path only when its full path, trimmed of trailing separators, is
        /// the base or lies below it, case-insensitively. Otherwise it throws InvalidDataException,
        /// e.g. for an entry '../x.pdf'.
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
    }
}
