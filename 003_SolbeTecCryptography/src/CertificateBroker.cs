/*
 * Two certificate helpers: one adds a certificate to a certificate store. The other picks, for a
 * list of CMS recipients, the first given certificate that matches a recipient and has a private
 * key. It walks the recipients in order and stops at the first usable match. It returns that
 * certificate together with the recipient it matched, which is the recipient whose encrypted key
 * can then be unwrapped.
 */
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Security;

namespace SolbeTec.Cryptography
{
    public class CertificateBroker
    {
        public void ImportCertificate(X509Certificate2 certificate)
        {
            // The parameterless X509Store constructor targets the current user's personal (My)
            // store. MaxAllowed opens it with the highest access granted, and the finally block
            // closes it even when Add throws.
            X509Store personalStore = new X509Store();

            try
            {
                personalStore.Open(OpenFlags.MaxAllowed);
                personalStore.Add(certificate);
            }
            finally
            {
                personalStore.Close();
            }
        }

        /// <summary>
        /// Returns null when no recipient has a matching certificate with a private key, which
        /// includes empty recipient or certificate collections.
        /// </summary>
        public static FindCertificateResult FindAssociatedCertificate(RecipientInfoCollection recipients, X509Certificate2Collection certificates)
        {
            FindCertificateResult result = null;
            bool foundMatch = false;

            foreach (RecipientInfo recipient in recipients)
            {
                // A recipient is identified by subject key identifier, or else by issuer and serial
                // number. validOnly is false, so expired or untrusted certificates still count as
                // matches.
                X509Certificate2Collection matches;
                if (recipient.RecipientIdentifier.Type == SubjectIdentifierType.SubjectKeyIdentifier)
                {
                    matches = certificates.Find(X509FindType.FindBySubjectKeyIdentifier, recipient.RecipientIdentifier.Value, false);
                }
                else
                {
                    // Issuer-and-serial identifiers carry an X509IssuerSerial, and both Find calls
                    // are chained, so a certificate must match the issuer name and the serial
                    // number.
                    var issuerInfo = (System.Security.Cryptography.Xml.X509IssuerSerial)recipient.RecipientIdentifier.Value;
                    matches = certificates
                        .Find(X509FindType.FindByIssuerDistinguishedName, issuerInfo.IssuerName, false)
                        .Find(X509FindType.FindBySerialNumber, issuerInfo.SerialNumber, false);
                }
                X509Certificate2Enumerator certificateEnumerator = matches.GetEnumerator();

                while (certificateEnumerator.MoveNext())
                {
                    X509Certificate2 certificate = certificateEnumerator.Current;

                    if (certificate.HasPrivateKey)
                    {
                        result = new FindCertificateResult
                        {
                            Certificate = certificateEnumerator.Current,
                            Recipient = recipient,
                            HasPrivateKey = true
                        };
                        foundMatch = true;
                        break;
                    }
                }

                // foundMatch carries the inner break out, so the first recipient with a usable
                // certificate wins even if later recipients also match.
                if (foundMatch)
                {
                    break;
                }
            }

            return result;
        }
    }
}
