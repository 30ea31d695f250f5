/*
 * Checks that TenderWriter writes a tender's offers to an XML report and turns that report into an
 * HTML page beside it. Offer adds an offer with one decrypted document whose verification failed.
 * Its unsigned file path lies under VerifyTargetDirectory/<offer name>, but the file itself is
 * never created.
 */
using System.IO;
using System.Linq;
using System.Xml;
using SolbeTec.Client;
using SolbeTec.Cryptography;
using SolbeTec.Library.Entities;
using Xunit;

namespace SolbeTec.Tests
{
    public class TenderWriterTests : FolderTest
    {
        private static OfferInfo Offer(TenderInfo tender, string name)
        {
            var offer = new OfferInfo { Name = name };
            offer.Documents.Add(new DocumentInfo
            {
                UnsignedFileInfo = new FileInfo(Path.Combine(tender.VerifyTargetDirectory, name, "angebot.pdf")),
                EncryptedState = EncryptionStatus.Decrypted,
                SignedState = SignatureStatus.VerifyFailed,
            });
            tender.Offers.Add(offer);
            return offer;
        }

        [Fact]
        public void WriteAndTransform_ReportTheOffersInNaturalOrderAsAPageWithTheStylesheetInlined()
        {
            var tender = TenderInfo.Create("D412345678.zip", Folder);
            // E10 is added before E2, so natural order (2 before 10) differs from both insertion
            // order and plain string order.
            Offer(tender, "E10 Firma B");
            Offer(tender, "E2 Firma A");
            var writer = new TenderWriter(tender);
            var report = Path.Combine(Folder, "D412345678_Report.xml");

            writer.Write(report);
            var page = writer.Transform(report);

            var xml = new XmlDocument();
            xml.Load(report);
            Assert.Equal(new[] { "E2 Firma A", "E10 Firma B" }, xml.SelectNodes("tender/offers/offer/name").Cast<XmlNode>().Select(n => n.InnerText));
            var document = xml.SelectSingleNode("tender/offers/offer/documents/document");
            // fullname is written as "." followed by the path from the Unsigniert folder, e.g.
            // ./Unsigniert/E2 Firma A/angebot.pdf.
            Assert.Equal("." + Path.Combine(Path.DirectorySeparatorChar + "Unsigniert", "E2 Firma A", "angebot.pdf"), document["fullname"].InnerText);
            // States are written as enum member names.
            Assert.Equal("Decrypted", document["encryptedstate"].InnerText);
            Assert.Equal("VerifyFailed", document["signedstate"].InnerText);
            // No additional section is written when nothing extra was set.
            Assert.Null(xml.SelectSingleNode("tender/additional"));

            // The page takes the report's name with .html in place of .xml.
            Assert.Equal(Path.Combine(Folder, "D412345678_Report.html"), page);
            var html = new XmlDocument();
            html.Load(page);
            // The stylesheet is inlined into a style element in the head, checked here by one of
            // its rules. The body has one h2 per offer, in the same natural order.
            Assert.Contains("border-collapse", html.SelectSingleNode("html/head/style").InnerText);
            Assert.Equal(new[] { "E2 Firma A", "E10 Firma B" }, html.SelectNodes("html/body/h2").Cast<XmlNode>().Select(n => n.InnerText));
        }
    }
}
