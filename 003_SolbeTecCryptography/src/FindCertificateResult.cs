/*
 * Pairs a matched certificate with the CMS recipient it matched, as FindAssociatedCertificate
 * returns it.
 */
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace SolbeTec.Cryptography
{
    public class FindCertificateResult
    {
        public X509Certificate2 Certificate { get; set; }
        public RecipientInfo Recipient { get; set; }
        public bool HasPrivateKey { get; set; }
    }
}
