/*
 * Turns a CMS file described by an ICmsInfo into plain output: an enveloped (encrypted) layer is
 * removed first, then a signed layer. Each stage is written to the file the document names, and
 * the outcome is recorded in the document's state properties. DecryptAndVerify stores the document
 * in a field that every private step reads, so one broker works on one document at a time.
 * Decryption first tries the Certificates collection, and on failure matches the recipients
 * against that collection or, if it is empty, the default store. Input that does not decode as CMS
 * is passed through unchanged.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using SolbeTec.Cryptography.Interop;
using SolbeTec.Cryptography.Utilities;

namespace SolbeTec.Cryptography
{
    public class CmsBroker
    {
        /// <summary>
        /// Certificates offered to the platform decryption first; when this is empty, the failure
        /// path searches the default certificate store instead.
        /// </summary>
        public X509Certificate2Collection Certificates { get; } = new X509Certificate2Collection();

        private ICmsInfo _document;

        /// <summary>
        /// Clears IsCertificateRequired and Recipients so values from an earlier document do not
        /// linger; they are set again only by a decryption failure that lacks a certificate.
        /// Exceptions thrown during decryption leave this method before verification runs.
        /// </summary>
        public void DecryptAndVerify(ICmsInfo document)
        {
            _document = document;
            _document.IsCertificateRequired = false;
            _document.Recipients = null;

            if (_document.EncryptedFileInfo.Exists)
            {
                // Files above 102,400,000 bytes are decoded through streams by DecryptLarge;
                // smaller ones are read whole into memory by Decrypt.
                if (_document.EncryptedFileInfo.Length > 102400000)
                {
                    DecryptLarge();
                }
                else
                {
                    Decrypt();
                }
            }

            // Verification runs only when no encrypted layer is left: the input was never
            // encrypted, or it was decrypted. A DecryptFailed or Encrypted state skips it.
            if (_document.EncryptedState == EncryptionStatus.Unencrypted ||
                _document.EncryptedState == EncryptionStatus.Decrypted)
            {
                if (_document.UnencryptedFileInfo.Exists)
                {
                    Verify();
                }
            }
        }

        private void Decrypt()
        {
            if (this._document != null)
            {
                EnvelopedCms envelopedCms = new EnvelopedCms();
                if (this._document.EncryptedFileInfo.Exists)
                {
                    try
                    {
                        envelopedCms.Decode(File.ReadAllBytes(
                            UncPath.Unc(this._document.EncryptedFileInfo.FullName)));
                    }
                    catch (CryptographicException ex)
                    {
                        // One specific HResult marks the file as a failed decryption. Any other
                        // decode error means the bytes are not CMS, so they are copied unchanged
                        // to the unencrypted target.
                        if (ex.HResult == -2146881276)
                        {
                            this._document.EncryptedState = EncryptionStatus.DecryptFailed;
                        }
                        else
                        {
                            this._document.EncryptedState = EncryptionStatus.Unencrypted;
                            WriteUnencryptedFile(
                                File.ReadAllBytes(
                                    UncPath.Unc(this._document.EncryptedFileInfo.FullName)));
                        }

                        return;
                    }

                    // Decoding succeeded, so the input is CMS; the state stays Encrypted until the
                    // decryption below succeeds or fails.
                    this._document.EncryptedState = EncryptionStatus.Encrypted;
                    if (envelopedCms.RecipientInfos.Count > 0)
                    {
                        try
                        {
                            // EnvelopedCms.Decrypt with a collection searches it for the
                            // recipient's certificate in addition to the user and machine stores.
                            envelopedCms.Decrypt(Certificates);
                            this._document.EncryptedState = EncryptionStatus.Decrypted;
                            WriteUnencryptedFile(envelopedCms.ContentInfo.Content);
                        }
                        catch (CryptographicException ex)
                        {
                            FindCertificateResult foundCertificateResult = null;

                            // The fallback search uses the default (current user, My) store only
                            // when no certificates were supplied. Otherwise only the supplied ones
                            // are searched.
                            if (Certificates.Count == 0)
                            {
                                X509Store store = new X509Store();
                                try
                                {
                                    store.Open(OpenFlags.ReadOnly);
                                    foundCertificateResult =
                                        CertificateBroker.FindAssociatedCertificate(envelopedCms.RecipientInfos,
                                                                                    store.Certificates);
                                }
                                finally
                                {
                                    store.Close();
                                }
                            }
                            else
                            {
                                foundCertificateResult =
                                    CertificateBroker.FindAssociatedCertificate(envelopedCms.RecipientInfos,
                                                                                Certificates);
                            }

                            // No supplied or stored certificate with a private key matches any
                            // recipient. The document is therefore marked as needing a
                            // certificate, it exposes the recipients, and the original error is
                            // rethrown wrapped.
                            if (foundCertificateResult == null)
                            {
                                this._document.IsCertificateRequired = true;
                                this._document.Recipients = envelopedCms.RecipientInfos;
                                this._document.EncryptedState = EncryptionStatus.DecryptFailed;
                                throw new Exception("Entschlüsselung fehlgeschlagen", ex);
                            }

                            // A matching certificate exists but the platform decryption failed.
                            // Only AES-256 content is retried by hand through
                            // AES256.DecryptMessage; other algorithms end as DecryptFailed without
                            // an exception.
                            if (envelopedCms.ContentEncryptionAlgorithm.Oid.Value.Equals(
                                EncryptionProvider.AES256.OID))
                            {
                                try
                                {
                                    EncryptionProvider.AES256 aes = new EncryptionProvider.AES256();
                                    WriteUnencryptedFile(aes.DecryptMessage(envelopedCms, foundCertificateResult));
                                    this._document.EncryptedState = EncryptionStatus.Decrypted;
                                }
                                catch (CryptographicException cex)
                                {
                                    // IsCertificateRequired is cleared because a certificate was
                                    // found; the failure lies in the manual decryption.
                                    this._document.EncryptedState = EncryptionStatus.DecryptFailed;
                                    this._document.IsCertificateRequired = false;
                                    throw new Exception(cex.Message, cex);
                                }
                            }
                            else
                            {
                                this._document.EncryptedState = EncryptionStatus.DecryptFailed;
                            }
                        }
                    }
                    else
                    {
                        // An enveloped message without recipients is treated as unencrypted, and
                        // its content is written out as it is.
                        this._document.EncryptedState = EncryptionStatus.Unencrypted;
                        WriteUnencryptedFile(envelopedCms.ContentInfo.Content);
                    }
                }
            }
        }

        /// <summary>
        /// Writes nothing when the document has no unencrypted target or the target has no
        /// directory part. Otherwise it creates the directory if needed and overwrites the file.
        /// </summary>
        private void WriteUnencryptedFile(byte[] content)
        {
            if (!string.IsNullOrEmpty(this._document?.UnencryptedFileInfo?.DirectoryName))
            {
                if (!Directory.Exists(this._document.UnencryptedFileInfo.DirectoryName))
                {
                    Directory.CreateDirectory(this._document.UnencryptedFileInfo.DirectoryName);
                }

                File.WriteAllBytes(
                    UncPath.Unc(
                        this._document.UnencryptedFileInfo.FullName), content);
            }
        }

        /// <summary>
        /// Streaming counterpart of Decrypt: EnvelopedCmsHelper reads the encrypted stream while
        /// the target stream is already open. The target file is therefore created empty before
        /// anything is known about the input.
        /// </summary>
        private void DecryptLarge()
        {
            if (_document != null)
            {
                EnvelopedCmsHelper envelopedCmsHelper = new EnvelopedCmsHelper();
                FileStream encryptedFileStream = File.Open(
                    UncPath.Unc(this._document.EncryptedFileInfo.FullName), FileMode.Open);

                if (!Directory.Exists(UncPath
                    .Unc(this._document.UnencryptedFileInfo.DirectoryName)))
                {
                    Directory.CreateDirectory(UncPath
                        .Unc(this._document.UnencryptedFileInfo.DirectoryName));
                }

                FileStream unencryptedFileStream = File.Create(
                    UncPath.Unc(
                        this._document.UnencryptedFileInfo.FullName));

                try
                {
                    envelopedCmsHelper.Decode(encryptedFileStream, unencryptedFileStream);
                }
                catch (DecodingFailedException)
                {
                    this._document.IsCertificateRequired = false;
                    encryptedFileStream.Close();
                    unencryptedFileStream.Close();
                    File.Copy(
                        UncPath.Unc(this._document.EncryptedFileInfo.FullName),
                        UncPath.Unc(this._document.UnencryptedFileInfo.FullName),
                        true);
                    this._document.EncryptedState = EncryptionStatus.Unencrypted;
                    return;
                }
                catch (Exception)
                {
                    encryptedFileStream.Close();
                    unencryptedFileStream.Close();
                    throw;
                }

                // A message with recipients counts as Encrypted. Without recipients only the
                // streams are closed, and no state is set here.
                if (envelopedCmsHelper.RecipientInfos.Count > 0)
                {
                    this._document.EncryptedState = EncryptionStatus.Encrypted;
                    try
                    {
                        envelopedCmsHelper.Decrypt(Certificates);
                        this._document.EncryptedState = EncryptionStatus.Decrypted;
                    }
                    catch (Exception ex)
                    {
                        // DecryptFailed is set before the certificate search so that the finally
                        // block sees it and removes an empty target.
                        this._document.EncryptedState = EncryptionStatus.DecryptFailed;
                        FindCertificateResult foundCertificateResult = null;

                        if (Certificates.Count == 0)
                        {
                            X509Store store = new X509Store();
                            try
                            {
                                store.Open(OpenFlags.ReadOnly);
                                foundCertificateResult =
                                    CertificateBroker.FindAssociatedCertificate(envelopedCmsHelper.RecipientInfos,
                                                                                store.Certificates);
                            }
                            finally
                            {
                                store.Close();
                            }
                        }
                        else
                        {
                            foundCertificateResult =
                                CertificateBroker.FindAssociatedCertificate(envelopedCmsHelper.RecipientInfos,
                                                                            Certificates);
                        }

                        // Both branches throw; finding a certificate only changes the message and
                        // whether the recipients are exposed through the document.
                        if (foundCertificateResult == null)
                        {
                            this._document.IsCertificateRequired = true;
                            this._document.Recipients = envelopedCmsHelper.RecipientInfos;
                            throw new Exception("Entschlüsselung fehlgeschlagen, kein Zertifikat gefunden.", ex);
                        }

                        throw new Exception("Entschlüsselung fehlgeschlagen.", ex);
                    }
                    finally
                    {
                        // The streams close on every outcome. An empty target left by a failed
                        // decryption is deleted, so no zero-length plain file remains.
                        encryptedFileStream.Close();
                        unencryptedFileStream.Close();
                        if (this._document.UnencryptedFileInfo.Exists &&
                            this._document.EncryptedState == EncryptionStatus.DecryptFailed &&
                            this._document.UnencryptedFileInfo.Length == 0)
                        {
                            this._document.UnencryptedFileInfo.Delete();
                        }
                    }
                }
                else
                {
                    encryptedFileStream.Close();
                    unencryptedFileStream.Close();
                }
            }
        }

        /// <summary>
        /// Strips a signature layer from the unencrypted file into the unsigned file through
        /// SignedCmsHelper.DecodeAndCheck, setting SignedState to Verified, Unsigned or
        /// VerifyFailed. Exceptions from decoding are recorded in SignedState rather than rethrown.
        /// </summary>
        private void Verify()
        {
            if (this._document != null)
            {
                FileStream unencryptedFileStream = null;
                FileStream unsignedFileStream = null;

                try
                {
                    unencryptedFileStream = File.Open(
                        UncPath.Unc(this._document.UnencryptedFileInfo.FullName), FileMode.Open);

                    if (!Directory.Exists(UncPath
                        .Unc(this._document.UnsignedFileInfo.DirectoryName)))
                    {
                        Directory.CreateDirectory(UncPath.Unc(this._document.UnsignedFileInfo.DirectoryName));
                    }

                    unsignedFileStream = File.Create(
                        UncPath.Unc(this._document.UnsignedFileInfo.FullName));

                    SignedCmsHelper signedCmsHelper = new SignedCmsHelper();
                    signedCmsHelper.DecodeAndCheck(unencryptedFileStream, unsignedFileStream);
                    this._document.SignedState = SignatureStatus.Verified;
                }
                catch (DecodingFailedException)
                {
                    // Input without a signature layer is copied as it is to the unsigned target.
                    // Both streams are closed first so the copy can overwrite the file that
                    // File.Create made.
                    this._document.IsCertificateRequired = false;
                    unencryptedFileStream?.Close();
                    unsignedFileStream?.Close();
                    File.Copy(
                        UncPath.Unc(this._document.UnencryptedFileInfo.FullName),
                        UncPath.Unc(this._document.UnsignedFileInfo.FullName),
                        true);
                    this._document.SignedState = SignatureStatus.Unsigned;
                }
                catch (Exception)
                {
                    this._document.IsCertificateRequired = false;
                    this._document.SignedState = SignatureStatus.VerifyFailed;
                    // Only an empty leftover output is removed after a failed verification; the
                    // streams are closed first, as File.Create holds the target open.
                    unencryptedFileStream?.Close();
                    unsignedFileStream?.Close();
                    if (this._document.UnsignedFileInfo.Exists && this._document.UnsignedFileInfo.Length == 0)
                    {
                        this._document.UnsignedFileInfo.Delete();
                    }
                }
                finally
                {
                    // Closing streams that a catch block already closed has no further effect.
                    unencryptedFileStream?.Close();
                    unsignedFileStream?.Close();
                }
            }
        }
    }
}
