/*
 * Provides hashing helpers and RSA key generation, signing, verification, encryption and
 * decryption over XML key strings. Each RSA method creates a fresh RSACryptoServiceProvider and
 * loads its key through FromXmlString_. Every RSA method converts text with the shared UTF-16
 * _encoder, so both sides must use these methods. Keys are written by ToXmlString_ and read back
 * by FromXmlString_, which share an RSAKeyValue layout with base64 fields.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml;

namespace Alsano.CommonUtils.Misc.Crypto
{
    public static class CryptoUtils
    {
        /// <summary>
        /// Returns 64 lowercase hex characters for the SHA-256 of the UTF-8 bytes.
        /// </summary>
        public static async Task<string> GetSha256HashAsync(string input)
        {
            // Compute the SHA256 hash asynchronously.
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                // Use Task.Run to run the computation on a background thread.
                byte[] hash = await Task.Run(() => sha256.ComputeHash(inputBytes));

                // Convert the hash bytes to a lowercase hex string.
                var sb = new StringBuilder();
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
        /// <summary>
        /// Hashes the ASCII bytes, so every non-ASCII character becomes '?' before hashing. The
        /// result is 32 uppercase hex characters.
        /// </summary>
        public static string CalculateMd5Hash(string input)
        {
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = MD5.Create().ComputeHash(inputBytes);

            return string.Concat(hash.Select(x => x.ToString("X2")));
        }

        #region RSA

        // Generates private and public keys
        public static void RsaGenerateKeys(int keySize, out string privateKeyXml, out string publicKeyXml)
        {
            // keySize is in bits. The private XML carries all eight fields, while the public XML
            // has Modulus and Exponent and leaves the other elements empty.
            using (var rsa = new RSACryptoServiceProvider(keySize))
            {
                privateKeyXml = rsa.ToXmlString_(true);
                publicKeyXml = rsa.ToXmlString_(false);
            }
        }

        // Sign
        public static string RsaSign(string privateKeyXml, string plainTextData)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString_(privateKeyXml);
                // The verifier must encode the same text as UTF-16 too. SignData with a SHA256
                // object hashes with SHA-256 and pads with PKCS#1 v1.5.
                byte[] dataToSign = _encoder.GetBytes(plainTextData);

                var sha256 = SHA256.Create();
                byte[] signedData = rsa.SignData(dataToSign, sha256);

                return Convert.ToBase64String(signedData);
            }
        }

        // Verify sign
        public static bool RsaVerifySign(string publicKeyXml, string plainTextData, string signedData)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString_(publicKeyXml);
                byte[] dataToVerify = _encoder.GetBytes(plainTextData);
                // Malformed base64 in signedData throws here. A well-formed but mismatched
                // signature only makes VerifyData return false.
                byte[] signed = Convert.FromBase64String(signedData);

                var sha256 = SHA256.Create();
                bool verified = rsa.VerifyData(dataToVerify, sha256, signed);

                return verified;
            }
        }

        // Encrypt
        public static string RsaEncrypt(string publicKeyXml, string plainTextData)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString_(publicKeyXml);
                byte[] dataToEncrypt = _encoder.GetBytes(plainTextData);
                // false selects PKCS#1 v1.5 padding. The UTF-16 bytes must fit in one block, so a
                // 2048-bit key accepts at most 245 bytes, which is 122 characters.
                byte[] encryptedData = rsa.Encrypt(dataToEncrypt, false);

                return Convert.ToBase64String(encryptedData);
            }
        }

        // Decrypt
        public static string RsaDecrypt(string privateKeyXml, string cypherText)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString_(privateKeyXml);
                byte[] bytesToDecrypt = Convert.FromBase64String(cypherText);
                // Uses the same false padding flag as RsaEncrypt and decodes as UTF-16 to match
                // it.
                byte[] plainBytes = rsa.Decrypt(bytesToDecrypt, false);

                return _encoder.GetString(plainBytes);
            }
        }

        // Import a parameter set from an XML string into the given Rsa object
        private static void FromXmlString_(this RSA rsa, string xmlString)
        {
            // Child elements with other names are ignored, and an empty element leaves its field
            // null. Public XML from ToXmlString_(false) therefore imports with only Modulus and
            // Exponent set.
            RSAParameters parameters = new RSAParameters();

            XmlDocument xmlDoc = new XmlDocument();
            // A null XmlResolver stops LoadXml from fetching external DTDs or entities named in
            // the key text.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(xmlString);

            // A root element with any other name throws before any parameter is imported.
            if (xmlDoc.DocumentElement.Name.Equals("RSAKeyValue"))
            {
                foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "Modulus": parameters.Modulus = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
                        case "Exponent": parameters.Exponent = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
                        case "P": parameters.P = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
                        case "Q": parameters.Q = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
                        case "DP": parameters.DP = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
                        case "DQ": parameters.DQ = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
                        case "InverseQ": parameters.InverseQ = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
                        case "D": parameters.D = (string.IsNullOrEmpty(node.InnerText) ? null : Convert.FromBase64String(node.InnerText)); break;
                    }
                }
            }
            else
            {
                throw new Exception("Invalid XML RSA key.");
            }

            rsa.ImportParameters(parameters);
        }

        // Create and return an XML string representation of the current Rsa object
        private static string ToXmlString_(this RSA rsa, bool includePrivateParameters)
        {
            // ExportParameters(false) leaves the private fields null, and string.Format writes
            // null arguments as empty text, which produces empty elements.
            RSAParameters parameters = rsa.ExportParameters(includePrivateParameters);

            return string.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent><P>{2}</P><Q>{3}</Q><DP>{4}</DP><DQ>{5}</DQ><InverseQ>{6}</InverseQ><D>{7}</D></RSAKeyValue>",
                    parameters.Modulus != null ? Convert.ToBase64String(parameters.Modulus) : null,
                    parameters.Exponent != null ? Convert.ToBase64String(parameters.Exponent) : null,
                    parameters.P != null ? Convert.ToBase64String(parameters.P) : null,
                    parameters.Q != null ? Convert.ToBase64String(parameters.Q) : null,
                    parameters.DP != null ? Convert.ToBase64String(parameters.DP) : null,
                    parameters.DQ != null ? Convert.ToBase64String(parameters.DQ) : null,
                    parameters.InverseQ != null ? Convert.ToBase64String(parameters.InverseQ) : null,
                    parameters.D != null ? Convert.ToBase64String(parameters.D) : null);
        }

        /// <summary>
        /// The UTF-16 encoding shared by every RSA method for both directions, so signing and
        /// verifying, and encrypting and decrypting, see the same bytes.
        /// </summary>
        static UnicodeEncoding _encoder = new UnicodeEncoding();

        #endregion
    }
}
