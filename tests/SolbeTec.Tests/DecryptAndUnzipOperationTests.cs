/*
 * Checks DecryptAndUnzipOperation on an encrypted tender archive. Without a certificate it should
 * only report that one is needed and for which recipient. With the test certificate it decrypts
 * and unpacks the archive, files the top-level file as a tender document and the folder contents
 * as offers. Tender copies the chosen data file into the test folder under one fixed archive name.
 */
using System.IO;
using System.Linq;
using SolbeTec.Library.Entities;
using SolbeTec.Library.Operations;
using Xunit;
using static SolbeTec.Tests.TestData;

namespace SolbeTec.Tests
{
    public class DecryptAndUnzipOperationTests : FolderTest
    {
        private TenderInfo Tender(string dataFile = "D412345678.zip.pkcs7")
        {
            // Whatever dataFile is, the copy gets this name, so TenderInfo.Create derives the same
            // code for both archives.
            var archive = Path.Combine(Folder, "D412345678.zip.pkcs7");
            File.Copy(DataFile(dataFile), archive);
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
            // The archive is encrypted for the same certificate twice, yet Recipients is expected
            // to hold one entry.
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
            // Reading the content back checks that the decrypted, unpacked file holds the plain
            // text, not just that a file of that name exists.
            Assert.Equal("Offer of E1 Firma.\n", File.ReadAllText(Assert.Single(offer.Documents).EncryptedFileInfo.FullName));
        }

        [Fact]
        public void FilesNestedAndFolderlessEntriesUnderTheirOffer_AndARerunKeepsTheOffers()
        {
            var tender = Tender("folders.zip.pkcs7");
            var operation = new DecryptAndUnzipOperation { Tender = tender };
            operation.Certificates.Add(Certificate());

            Assert.Null(Run(operation).Error);

            Assert.Equal(new[] { "E1 Firma", "E1 Firma/Nebenangebot" }, tender.Offers.Select(o => o.Name));
            Assert.Equal("Prices of E1 Firma.\n", File.ReadAllText(Assert.Single(tender.Offers[0].Documents).EncryptedFileInfo.FullName));
            Assert.Equal("neben.txt", Assert.Single(tender.Offers[1].Documents).EncryptedFileInfo.Name);

            // A second run of the same operation must not add the offers again; the count stays at
            // two.
            Assert.Null(Run(operation).Error);
            Assert.Equal(2, tender.Offers.Count);
        }
    }
}
