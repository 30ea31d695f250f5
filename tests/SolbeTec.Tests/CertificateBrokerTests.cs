/*
 * Checks that CertificateBroker.FindAssociatedCertificate matches an enveloped message's
 * recipients against a certificate collection. It should return the matching certificate together
 * with its key, and null when the only candidate has no private key. Recipients decodes a test
 * data file as EnvelopedCms and hands over its RecipientInfos.
 */
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using SolbeTec.Cryptography;
using Xunit;
using static SolbeTec.Tests.TestData;

namespace SolbeTec.Tests
{
    public class CertificateBrokerTests
    {
        private static RecipientInfoCollection Recipients(string dataFile = "document.pdf.pkcs7")
        {
            var envelope = new EnvelopedCms();
            envelope.Decode(File.ReadAllBytes(DataFile(dataFile)));
            return envelope.RecipientInfos;
        }

        /// <summary>
        /// Both files are encrypted for the test certificate. ski.pdf.pkcs7 names its recipient by
        /// subject key identifier, so a second kind of recipient identifier is covered.
        /// </summary>
        [Theory]
        [InlineData("document.pdf.pkcs7")]
        [InlineData("ski.pdf.pkcs7")]
        public void FindAssociatedCertificate_FindsTheRecipientsCertificateWithItsKey(string dataFile)
        {
            var certificate = Certificate();

            var result = CertificateBroker.FindAssociatedCertificate(Recipients(dataFile), new X509Certificate2Collection(certificate));

            Assert.Equal(certificate.Thumbprint, result.Certificate.Thumbprint);
            Assert.True(result.HasPrivateKey);
        }

        [Fact]
        public void FindAssociatedCertificate_SkipsACertificateWithoutAPrivateKey()
        {
            // Rebuilding from RawData keeps only the public certificate, so the thumbprint is the
            // same but there is no key.
            var publicOnly = new X509Certificate2(Certificate().RawData);

            Assert.Null(CertificateBroker.FindAssociatedCertificate(Recipients(), new X509Certificate2Collection(publicOnly)));
        }
    }
}
