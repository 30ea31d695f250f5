/*
 * Checks DecryptOperation on documents that are already unpacked. A signed, encrypted document is
 * decrypted and verified into the verify directory, and a plain one is copied. Altered content
 * fails verification, and a message without signature or signer is marked accordingly. Without a
 * certificate the operation asks for the recipient. Unpack writes a zip of the given entries,
 * wraps it as a tender and fails the test if unpacking reports an error. One test checks that the
 * last CollectionChanged raised by DocumentInfoCollection.AddRange carries every added document.
 */
using System.IO;
using System.Linq;
using System.Text;
using SolbeTec.Cryptography;
using SolbeTec.Library.Entities;
using SolbeTec.Library.Operations;
using Xunit;
using static SolbeTec.Tests.TestData;

namespace SolbeTec.Tests
{
    /// <summary>
    /// The unpacked tender is decrypted as MainManager does it: ZipOperation, then DecryptOperation,
    /// which runs CmsBroker.DecryptAndVerify on every document.
    /// </summary>
    public class DecryptOperationTests : FolderTest
    {
        private TenderInfo Unpack(params (string, byte[])[] entries)
        {
            var tender = TenderInfo.Create(Zip(Path.Combine(Folder, "D412345678.zip"), entries), Folder);
            Assert.Null(Run(new ZipOperation { Tender = tender }).Error);
            return tender;
        }

        /// <summary>
        /// Single throws when no document, or more than one, has that name, so a document filed
        /// twice fails the test as well.
        /// </summary>
        private static DocumentInfo Document(TenderInfo tender, string name) =>
            tender.Documents.Single(d => d.EncryptedFileInfo.Name == name);

        [Fact]
        public void WithTheCertificate_DecryptsAndVerifiesTheSignedDocumentAndCopiesThePlainOne()
        {
            // One entry is an encrypted signed message and the other a plain text file that needs
            // no decryption.
            var tender = Unpack(Entry("angebot.pdf.pkcs7", File.ReadAllBytes(DataFile("document.pdf.pkcs7"))),
                Entry("preise.txt", Encoding.UTF8.GetBytes("plain")));
            var operation = new DecryptOperation { Tender = tender };
            operation.Certificates.Add(Certificate());

            var result = Run(operation);

            Assert.Null(result.Error);
            Assert.False(operation.IsCertificateRequired);
            var signed = Document(tender, "angebot.pdf.pkcs7");
            Assert.Equal(EncryptionStatus.Decrypted, signed.EncryptedState);
            Assert.Equal(SignatureStatus.Verified, signed.SignedState);
            // The verified copy drops the .pkcs7 ending: angebot.pdf.pkcs7 becomes
            // VerifyTargetDirectory/angebot.pdf.
            Assert.Equal(Path.Combine(tender.VerifyTargetDirectory, "angebot.pdf"), signed.UnsignedFileInfo.FullName);
            Assert.Equal(DocumentText, File.ReadAllText(signed.UnsignedFileInfo.FullName));
            var plain = Document(tender, "preise.txt");
            Assert.Equal(EncryptionStatus.Unencrypted, plain.EncryptedState);
            Assert.Equal(SignatureStatus.Unsigned, plain.SignedState);
            // For a plain document both the unencrypted and the unsigned file must hold the
            // original bytes.
            Assert.Equal("plain", File.ReadAllText(plain.UnencryptedFileInfo.FullName));
            Assert.Equal("plain", File.ReadAllText(plain.UnsignedFileInfo.FullName));
            // Progress must read 100 once every document has been handled.
            Assert.Equal(100, tender.Documents.Progress);
        }

        [Fact]
        public void ASignedContentThatWasAltered_FailsVerification()
        {
            var tender = Unpack(Entry("angebot.pdf.pkcs7", File.ReadAllBytes(DataFile("altered.pdf.pkcs7"))));
            var operation = new DecryptOperation { Tender = tender };
            operation.Certificates.Add(Certificate());

            // A failed verification is recorded on the document, not as an operation error.
            Assert.Null(Run(operation).Error);

            var document = Document(tender, "angebot.pdf.pkcs7");
            Assert.Equal(EncryptionStatus.Decrypted, document.EncryptedState);
            Assert.Equal(SignatureStatus.VerifyFailed, document.SignedState);
        }

        [Fact]
        public void AMessageThatIsNotSignedOrHasNoSigner_IsNotVerified()
        {
            // data.p7 has no signature at all, and certsonly.p7 is signed data with a certificate
            // but no signer. The first is expected to count as unsigned and the second as failed.
            var tender = Unpack(Entry("data.p7", File.ReadAllBytes(DataFile("data.p7"))),
                Entry("certsonly.p7", File.ReadAllBytes(DataFile("certsonly.p7"))));

            Assert.Null(Run(new DecryptOperation { Tender = tender }).Error);

            Assert.Equal(SignatureStatus.Unsigned, Document(tender, "data.p7").SignedState);
            Assert.Equal(SignatureStatus.VerifyFailed, Document(tender, "certsonly.p7").SignedState);
        }

        [Fact]
        public void AddRange_ReportsEachAddedDocument()
        {
            var documents = new DocumentInfoCollection();
            var added = new[] { new DocumentInfo(), new DocumentInfo() };
            // Only the NewItems of the last event are kept, so the test passes only if that event
            // holds both documents in order.
            System.Collections.IList reported = null;
            documents.CollectionChanged += (sender, e) => reported = e.NewItems;

            documents.AddRange(added);

            Assert.Equal(added, reported.Cast<DocumentInfo>());
        }

        [Fact]
        public void WithoutTheCertificate_AsksForItsRecipient()
        {
            var tender = Unpack(Entry("angebot.pdf.pkcs7", File.ReadAllBytes(DataFile("document.pdf.pkcs7"))));
            var operation = new DecryptOperation { Tender = tender };

            var result = Run(operation);

            Assert.Null(result.Error);
            Assert.True(operation.IsCertificateRequired);
            var recipient = Assert.Single(operation.Recipients);
            // The recipient's Value is cast to X509IssuerSerial, so document.pdf.pkcs7 names its
            // recipient by issuer and serial number, and that serial must be the test
            // certificate's.
            Assert.Equal(Certificate().SerialNumber, ((System.Security.Cryptography.Xml.X509IssuerSerial)recipient.Value).SerialNumber);
            // The document stays marked DecryptFailed while the operation itself ends without
            // error.
            Assert.Equal(EncryptionStatus.DecryptFailed, Document(tender, "angebot.pdf.pkcs7").EncryptedState);
        }
    }
}
