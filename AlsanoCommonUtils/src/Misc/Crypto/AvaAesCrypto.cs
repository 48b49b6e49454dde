/*
 * Encrypts and decrypts strings with AES using a fixed key and IV kept as constants. keyByteSize
 * and useHex choose how those constants turn into key and IV bytes, so EncryptString and
 * DecryptString must be called with the same values. EncryptStringToBytes produces the raw
 * ciphertext, and EncryptString wraps it in base64. DecryptString reverses this and returns its
 * input unchanged when the input does not look like base64 ciphertext.
 */
using System.IO;
using System.Security.Cryptography;
using System;

namespace Alsano.CommonUtils.Misc.Crypto
{
    public static class AvaAesCrypto
    {
        private const string secretKey = "FF00F0F0FF00F0F0FF00F0F0FF00F0F0";
        private const string iv = "FF00F0F0FF80F0F0FF0F0F==";

        /// <summary>
        /// Fills keyByteSize bytes from the cryptographic RNG. It returns them either as uppercase
        /// hex without dashes (16 bytes give 32 characters) or as base64 (16 bytes give 24
        /// characters).
        /// </summary>
        public static string GetNewRandom(int keyByteSize = 16, bool useHex = false)
        {
            byte[] data = new byte[keyByteSize];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(data);
            }
            if (useHex)
            {
                return BitConverter.ToString(data).Replace("-", "");
            }
            return Convert.ToBase64String(data);
        }

        public static byte[] EncryptStringToBytes(string plainText, int keyByteSize = 16, bool useHex = false)
        {
            byte[] Key = new byte[keyByteSize];
            byte[] IV = new byte[16];
            byte[] encrypted;

            if (useHex)
            {
                // Hex mode reads two hex characters for each key byte, so keyByteSize 16 uses 32
                // characters of secretKey. A size that needs more characters than the constant
                // holds makes Substring throw.
                var len = keyByteSize * 2;
                for (int i = 0; i < len; i += 2)
                {
                    Key[i / 2] = Convert.ToByte(secretKey.Substring(i, 2), 16);
                    // The i < 32 guard stops IV filling after its 16 bytes, however large the key
                    // is.
                    if (i < 32)
                        IV[i / 2] = Convert.FromBase64String(iv)[i / 2];
                }
            }
            else
            {
                // Non-hex mode decodes secretKey whole, so the key length comes from the constant
                // and keyByteSize has no effect.
                Key = Convert.FromBase64String(secretKey);
                IV = Convert.FromBase64String(iv);
            }

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // Disposing the writer flushes and closes the CryptoStream, which writes the
                    // final padded block. ToArray must therefore come after this block, or the
                    // last block would be missing.
                    using (StreamWriter sw = new StreamWriter(new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write)))
                    {
                        sw.Write(plainText);
                    }
                    encrypted = memoryStream.ToArray();
                }

            }
            return encrypted;

        }

        /// <summary>
        /// A null input returns null. Otherwise the ciphertext bytes are returned as base64.
        /// </summary>
        public static string EncryptString(string plainText, int keyByteSize = 16, bool useHex = false)
        {
            if (plainText == null)
                return plainText;

            return Convert.ToBase64String(EncryptStringToBytes(plainText,keyByteSize,useHex));
        }

        /// <summary>
        /// Input that fails the base64 check comes back unchanged, so text that was never encrypted
        /// passes through. A null input makes FromBase64String throw inside the try, so null is
        /// returned.
        /// </summary>
        public static string DecryptString(string cipherText, int keyByteSize = 16, bool useHex = false)
        {
            byte[] cipherTextBytes;
            string plaintext;

            try
            {
                cipherTextBytes = Convert.FromBase64String(cipherText);
                // Ciphertext is whole 16-byte blocks, so its base64 lacks padding only at multiples of 48 bytes.
                if (!cipherText.EndsWith("=") && (cipherTextBytes.Length == 0 || cipherTextBytes.Length % 48 != 0))
                    throw new Exception();
            }
            catch
            {
                return cipherText;
            }

            byte[] Key = new byte[keyByteSize];
            byte[] IV = new byte[16];

            if (useHex)
            {
                var len = keyByteSize * 2;

                for (int i = 0; i < len; i += 2)
                {
                    Key[i / 2] = Convert.ToByte(secretKey.Substring(i, 2), 16);
                    if (i < 32)
                        IV[i / 2] = Convert.FromBase64String(iv)[i / 2];
                }
            }
            else
            {
                Key = Convert.FromBase64String(secretKey);
                IV = Convert.FromBase64String(iv);
            }

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;

                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msDecrypt = new MemoryStream(cipherTextBytes))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // ReadToEnd decodes the plaintext as UTF-8 to match the StreamWriter
                            // used for encryption. Decryption errors are not caught here, unlike
                            // the base64 check above.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }

            return plaintext;
        }
    }
}
