/*
 * Tests that ZipOperation unpacks a tender archive and files each entry. Top-level files become
 * tender documents, and files under a folder become documents of the offer named after that folder
 * path. Each test builds the archive with Zip and Entry, creates a TenderInfo from it and runs the
 * operation through Run. Tests also cover repeated and nested folders, a second run on the same
 * tender, and an entry that leaves the target.
 */
using System.IO;
using System.Linq;
using SolbeTec.Library.Entities;
using SolbeTec.Library.Operations;
using Xunit;
using static SolbeTec.Tests.TestData;

namespace SolbeTec.Tests
{
    public class ZipOperationTests : FolderTest
    {
        [Fact]
        public void Unpacks_AndFilesEachDocumentUnderTheTenderOrItsOffer()
        {
            var archive = Zip(Path.Combine(Folder, "D412345678.zip"),
                Entry("D412345678.htm"), Entry("E1 Firma/"), Entry("E1 Firma/angebot.pdf.pkcs7"));
            var tender = TenderInfo.Create(archive, Folder);

            var result = Run(new ZipOperation { Tender = tender });

            Assert.Null(result.Error);
            var overview = Assert.Single(tender.Documents);
            // The overview page belongs to the tender itself, not to an offer, and keeps its
            // archive name under UnzipTargetDirectory.
            Assert.Equal(Path.Combine(tender.UnzipTargetDirectory, "D412345678.htm"), overview.EncryptedFileInfo.FullName);
            Assert.True(File.Exists(overview.EncryptedFileInfo.FullName));
            var offer = Assert.Single(tender.Offers);
            Assert.Equal("E1 Firma", offer.Name);
            var document = Assert.Single(offer.Documents);
            // This check relies on the entry's content equalling its own name, which shows the
            // offer document points at the bytes of that entry.
            Assert.Equal("E1 Firma/angebot.pdf.pkcs7", File.ReadAllText(document.EncryptedFileInfo.FullName));
            Assert.Equal(Path.Combine(tender.DecryptTargetDirectory, "E1 Firma", "angebot.pdf.pkcs7"), document.UnencryptedFileInfo.FullName);
            // The verified path drops the .pkcs7 suffix, while the decrypted path keeps it.
            Assert.Equal(Path.Combine(tender.VerifyTargetDirectory, "E1 Firma", "angebot.pdf"), document.UnsignedFileInfo.FullName);
        }

        [Fact]
        public void FilesRepeatedNestedAndFolderlessEntriesUnderTheirOffer_AndARerunKeepsTheOffers()
        {
            var archive = Zip(Path.Combine(Folder, "D412345678.zip"), Entry("E1 Firma/"), Entry("E1 Firma/"),
                Entry("E1 Firma/Nebenangebot/"), Entry("E1 Firma/Nebenangebot/neben.pdf"), Entry("E1 Firma/Anlagen/preise.pdf"));
            var tender = TenderInfo.Create(archive, Folder);

            Assert.Null(Run(new ZipOperation { Tender = tender }).Error);

            // The doubled "E1 Firma/" gives a single offer, and "Anlagen" has no folder entry of
            // its own, so preise.pdf is filed under "E1 Firma".
            Assert.Equal(new[] { "E1 Firma", "E1 Firma/Nebenangebot" }, tender.Offers.Select(o => o.Name));
            Assert.Equal("preise.pdf", Assert.Single(tender.Offers[0].Documents).EncryptedFileInfo.Name);
            Assert.Equal("neben.pdf", Assert.Single(tender.Offers[1].Documents).EncryptedFileInfo.Name);
            Assert.True(File.Exists(Path.Combine(tender.UnzipTargetDirectory, "E1 Firma", "Anlagen", "preise.pdf")));

            Assert.Null(Run(new ZipOperation { Tender = tender }).Error);
            Assert.Equal(2, tender.Offers.Count);
        }

        [Fact]
        public void AnEntryLeavingTheFolder_EndsTheRunWithAnError()
        {
            var archive = Zip(Path.Combine(Folder, "D412345678.zip"), Entry("../x"));
            var tender = TenderInfo.Create(archive, Folder);

            var result = Run(new ZipOperation { Tender = tender });

            Assert.IsType<InvalidDataException>(result.Error);
            Assert.False(File.Exists(Path.Combine(tender.TargetDirectory, "x")));
        }
    }
}
