/*
 * Decrypts the content of an already decoded enveloped CMS message that was encrypted with AES-256
 * in CBC mode, using a certificate found for one of its recipients. That recipient's RSA private
 * key unwraps the content key, and the IV comes from the algorithm parameters. The ciphertext then
 * runs through a decrypting CryptoStream into memory.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace SolbeTec.Cryptography.EncryptionProvider
{
    internal class AES256
    {
        internal static string OID { get; } = "2.16.840.1.101.3.4.1.42";

        /// <summary>
        /// Returns null when no recipient is given.
        /// </summary>
        internal byte[] DecryptMessage(EnvelopedCms decodedEnvelopedCms, FindCertificateResult recipient)
        {
            byte[] result = null;

            RijndaelManaged rijndael = new RijndaelManaged
            {
                KeySize = 256,
                BlockSize = 128
            };

            if (recipient != null)
            {
                // The content key is unwrapped with RSA PKCS#1 v1.5 padding (fOAEP false). The
                // cast requires the private key to be an RSACryptoServiceProvider.
                byte[] key = ((RSACryptoServiceProvider)recipient.Certificate.PrivateKey)
                    .Decrypt(recipient.Recipient.EncryptedKey, false);

                // The parameters hold the DER encoding of an OCTET STRING, so the first 2 bytes
                // are tag and length and the 16 IV bytes follow them.
                byte[] iv = new byte[16];

                // RFC3565, §4.1
                // AlgorithmIdentifier{DIGEST-ALGORITHM, {aes128-cbcPad | aes192-cbcPad | aes256-cbcPad, ...}} ::= SEQUENCE {
                  // OBJECT IDENTIFIER(aes{128|192|256}-cbcPad),
                  // parameter OCTET STRING (SIZE(16)) – IV = 16 Byte
                // }

                Array.Copy(decodedEnvelopedCms.ContentEncryptionAlgorithm.Parameters, 2, iv, 0, 16);

                rijndael.Key = key;

                ICryptoTransform cryptoTransform = rijndael.CreateDecryptor(key, iv);

                /*
                 * Only the whole blocks of the ciphertext are decrypted.
                 */
                int numberOfBytes = decodedEnvelopedCms.ContentInfo.Content.Length;
                // Example: 1000 content bytes with 16-byte blocks gives 1000 - 8 = 992.
                int ciphertextLength = numberOfBytes - numberOfBytes % (rijndael.BlockSize / 8);

                using (MemoryStream encryptedStream = new MemoryStream(decodedEnvelopedCms.ContentInfo.Content, 0, ciphertextLength))
                using (MemoryStream decryptedStream = new MemoryStream())
                using (CryptoStream decryptStream = new CryptoStream(encryptedStream, cryptoTransform, CryptoStreamMode.Read))
                {
                    int count;
                    byte[] buffer = new byte[8192];
                    // Read returns 0 at the end. The decryptor strips the padding of the last
                    // block, so the result is shorter than the ciphertext.
                    while ((count = decryptStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        decryptedStream.Write(buffer, 0, count);
                    }

                    result = decryptedStream.ToArray();
                }
            }

            return result;
        }
    }
}
