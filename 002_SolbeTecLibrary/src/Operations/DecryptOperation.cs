/*
 * Decrypts and verifies every document of a tender, both its own and those of each offer, through
 * one CmsBroker loaded with Certificates, and reports progress through a shared
 * DecryptOperationInfo. A document that fails but reports IsCertificateRequired is skipped and its
 * recipients are collected. After the run, IsCertificateRequired and Recipients therefore describe
 * the certificates that were missing. Any other failure ends the loop and reaches CompletionMethod
 * as the error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using SolbeTec.Cryptography;
using SolbeTec.Library.Entities;

namespace SolbeTec.Library.Operations
{
    #region DecryptOperation


    public class DecryptOperation : BaseOperation<DecryptOperationInfo>
    {
        #region Add-On-Repository

        private readonly X509Certificate2Collection _certificates = new X509Certificate2Collection();

        private readonly List<SubjectIdentifier> _recipients = new List<SubjectIdentifier>();

        #endregion Add-On-Repository


        public TenderInfo Tender { get; set; }

        public bool IsCertificateRequired { get; set; }

        public List<SubjectIdentifier> Recipients => _recipients;

        public X509Certificate2Collection Certificates => _certificates;


        protected override void ExecuteInternal(AsyncOperation asyncOp)
        {
            Exception exceptionThrown = null;
            var decryptOperationInfo = new DecryptOperationInfo();
            // Both outputs are reset at the start so results from an earlier run don't carry over.
            IsCertificateRequired = false;
            Recipients.Clear();
            var cmsBroker = new CmsBroker();
            // Callers fill Certificates before execution; they are copied into a fresh broker for
            // each run.
            cmsBroker.Certificates.AddRange(Certificates);
            try
            {
                decryptOperationInfo.OperationCaption = @"Entschlüsseln...";
                decryptOperationInfo.OperationDetail = @"Entschlüsselung wird vorbereitet";
                ProgressMethod(decryptOperationInfo, 0, asyncOp);
                // The tender's own documents come first, then each offer's documents in offer
                // order, so one index and one percentage cover them all.
                var documents = new DocumentInfoCollection();
                documents.AddRange(Tender.Documents);
                foreach (var offer in Tender.Offers)
                {
                    documents.AddRange(offer.Documents);
                }
                for (var i = 0; i < documents.Count; i++)
                {
                    var cmsInfo = documents[i];

                    // Each document must have EncryptedFileInfo set, as ZipOperation does when it
                    // extracts.
                    decryptOperationInfo.OperationDetail = cmsInfo.EncryptedFileInfo.FullName;

                    try
                    {
                        cmsBroker.DecryptAndVerify(cmsInfo);
                    }
                    catch (Exception)
                    {
                        if (cmsInfo.IsCertificateRequired)
                        {
                            IsCertificateRequired = cmsInfo.IsCertificateRequired;
                            foreach (var recipient in cmsInfo.Recipients)
                            {
                                // Recipients are de-duplicated by their SubjectIdentifier.Value,
                                // so a certificate that several documents need is listed once.
                                if (!Recipients.Exists(subject => subject.Value.Equals(recipient.RecipientIdentifier.Value)))
                                {
                                    Recipients.Add(recipient.RecipientIdentifier);
                                }
                            }
                        }
                        else
                        {
                            // Rethrowing hands the error to the outer catch, which skips the
                            // remaining documents.
                            throw;
                        }
                    }
                    // Integer percentage based on the index: 4 documents report 0, 25, 50 and 75,
                    // then 100 after the loop. An empty list skips the loop and reports 100
                    // directly.
                    ProgressMethod(decryptOperationInfo, i * 100 / documents.Count, asyncOp);
                }
                ProgressMethod(decryptOperationInfo, 100, asyncOp);
            }
            catch (Exception exception)
            {
                exceptionThrown = exception;
            }
            finally
            {
                // CompletionMethod runs once per execution, with null when every document either
                // succeeded or needed a certificate.
                CompletionMethod(exceptionThrown, false, asyncOp);
            }
        }
    }


    #endregion DecryptOperation
}
