using System.IO;
using SolbeTec.Library.Entities;
using SolbeTec.Library.Operations;
using Xunit;
using static SolbeTec.Tests.TestData;

namespace SolbeTec.Tests
{
    public class DecryptAndUnzipOperationTests : FolderTest
    {
        private TenderInfo Tender()
        {
            var archive = Path.Combine(Folder, "D412345678.zip.pkcs7");
            File.Copy(DataFile("D412345678.zip.pkcs7"), archive);
            return TenderInfo.Create(archive, Folder);
        }

        [Fact]
        public void WithoutACertificate_ListsTheRecipientOnceAndUnpacksNothing()
        {
            var tender = Tender();
            var operation = new DecryptAndUnzipOperation { Tender = tender };

            var result = Run(operation);

            Assert.Null(result.Error);
            Assert.True(operation.IsCertificateRequired);
            Assert.Single(operation.Recipients);
            Assert.Empty(tender.Documents);
        }

        [Fact]
        public void WithTheCertificate_UnpacksTheArchiveAndFilesItsDocuments()
        {
            var tender = Tender();
            var operation = new DecryptAndUnzipOperation { Tender = tender };
            operation.Certificates.Add(Certificate());

            var result = Run(operation);

            Assert.Null(result.Error);
            Assert.False(operation.IsCertificateRequired);
            Assert.Equal("D412345678.htm", Assert.Single(tender.Documents).EncryptedFileInfo.Name);
            var offer = Assert.Single(tender.Offers);
            Assert.Equal("E1 Firma", offer.Name);
            Assert.Equal("Offer of E1 Firma.\n", File.ReadAllText(Assert.Single(offer.Documents).EncryptedFileInfo.FullName));
        }
    }
}
