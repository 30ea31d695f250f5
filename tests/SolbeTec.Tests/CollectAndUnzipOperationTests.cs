/*
 * Checks that CollectAndUnzipOperation, run on a tender built from a folder, unpacks the offer
 * zips found there into the tender's unzip directory and fills tender.Offers. The tests cover
 * skipping whole-tender archives, keeping only one lot's zips, folders inside archives, and the
 * error for a folder without offer zips. Source makes an "in" subfolder of the test folder with
 * one zip per given name. Each of those zips holds a single angebot.pdf entry whose content is its
 * own name.
 */
using System.IO;
using System.Linq;
using SolbeTec.Library.Entities;
using SolbeTec.Library.Operations;
using Xunit;
using static SolbeTec.Tests.TestData;

namespace SolbeTec.Tests
{
    public class CollectAndUnzipOperationTests : FolderTest
    {
        /// <summary>
        /// Called with no names it leaves "in" empty, which two of the tests need.
        /// </summary>
        private string Source(params string[] zipNames)
        {
            var source = Directory.CreateDirectory(Path.Combine(Folder, "in")).FullName;
            foreach (var name in zipNames)
            {
                Zip(Path.Combine(source, name), Entry("angebot.pdf"));
            }
            return source;
        }

        [Fact]
        public void Collects_OneOfferAndOneSubfolderPerOfferZip_AndSkipsTheWholeArchives()
        {
            // The two names starting komplett_ and archiv_ must be left out. Only the zips
            // starting "Angebot" become offers, each named after its zip without the .zip ending.
            var source = Source("Angebot D412345678 Firma A E1.zip", "Angebot D412345678 Firma B E2.zip",
                "komplett_D412345678.zip", "archiv_D412345678.zip");
            var tender = TenderInfo.CreateFromFolder(source, Folder, "D412345678", null);

            var result = Run(new CollectAndUnzipOperation { Tender = tender });

            Assert.Null(result.Error);
            Assert.Empty(tender.Documents);
            // Offers are sorted by name before comparing, so the order in which the folder is
            // listed does not matter.
            Assert.Equal(new[] { "Angebot D412345678 Firma A E1", "Angebot D412345678 Firma B E2" }, tender.Offers.Select(o => o.Name).OrderBy(n => n));
            foreach (var offer in tender.Offers)
            {
                var document = Assert.Single(offer.Documents);
                // Each offer's files land in a subfolder of UnzipTargetDirectory named after the
                // offer, e.g. .../Angebot D412345678 Firma A E1/angebot.pdf.
                Assert.Equal(Path.Combine(tender.UnzipTargetDirectory, offer.Name, "angebot.pdf"), document.EncryptedFileInfo.FullName);
                Assert.True(File.Exists(document.EncryptedFileInfo.FullName));
            }
        }

        [Fact]
        public void WithALot_TakesOnlyThatLotsZips()
        {
            // With lot "1", the "Los 12" zip must be dropped even though its name begins with "Los
            // 1". A name with "Los 1" at its end still counts.
            var source = Source("Angebot D412345678 Los 1 Firma A.zip", "Angebot D412345678 Los 12 Firma B.zip",
                "Angebot D412345678 Firma C Los 1.zip");
            var tender = TenderInfo.CreateFromFolder(source, Folder, "D412345678", "1");

            Assert.Null(Run(new CollectAndUnzipOperation { Tender = tender }).Error);

            Assert.Equal(new[] { "Angebot D412345678 Firma C Los 1", "Angebot D412345678 Los 1 Firma A" }, tender.Offers.Select(o => o.Name).OrderBy(n => n));
        }

        [Fact]
        public void FilesTheOffersOfArchivesWithOfferFolders_RepeatedNestedOrWithoutFolderEntries()
        {
            var source = Source();
            // Both archives repeat the folder entry "E1 Firma/". The first has no entry for its
            // Anlagen folder, and the second nests a folder "Nebenangebot/" with its own entry.
            Zip(Path.Combine(source, "Vergabe D412345678 Teil 1.zip"), Entry("E1 Firma/"), Entry("E1 Firma/Anlagen/preise.pdf"));
            Zip(Path.Combine(source, "Vergabe D412345678 Teil 2.zip"), Entry("E1 Firma/"),
                Entry("E1 Firma/Nebenangebot/"), Entry("E1 Firma/Nebenangebot/neben.pdf"));
            var tender = TenderInfo.CreateFromFolder(source, Folder, "D412345678", null);

            Assert.Null(Run(new CollectAndUnzipOperation { Tender = tender }).Error);

            // The repeated folder gives one offer and the nested folder a second offer whose name
            // contains "/". preise.pdf is filed under "E1 Firma" although on disk it keeps its
            // Anlagen path.
            Assert.Equal(new[] { "E1 Firma", "E1 Firma/Nebenangebot" }, tender.Offers.Select(o => o.Name));
            Assert.Equal("preise.pdf", Assert.Single(tender.Offers[0].Documents).EncryptedFileInfo.Name);
            Assert.Equal("neben.pdf", Assert.Single(tender.Offers[1].Documents).EncryptedFileInfo.Name);
            Assert.True(File.Exists(Path.Combine(tender.UnzipTargetDirectory, "E1 Firma", "Anlagen", "preise.pdf")));
        }

        [Fact]
        public void AFolderWithoutOfferZips_EndsWithAnError()
        {
            var tender = TenderInfo.CreateFromFolder(Source(), Folder, "D412345678", null);

            // An empty source folder is reported through the Completed event's Error as
            // FileNotFoundException; Run itself does not throw.
            Assert.IsType<FileNotFoundException>(Run(new CollectAndUnzipOperation { Tender = tender }).Error);
        }
    }
}
