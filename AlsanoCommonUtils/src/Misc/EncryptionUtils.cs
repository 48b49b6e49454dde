/*
 * Encrypts strings with AES under a 32-byte SHA-256 key, which means AES-256 in the default CBC
 * mode with PKCS7 padding. Encrypt prepends a fresh random IV to the ciphertext and Base64-encodes
 * both, and Decrypt splits the first 16 bytes back off as the IV.
 */
using System.Security.Cryptography;
using System.Text;

namespace Alsano.CommonUtils.Misc;

public static class EncryptionUtils
{
    private const string BasicSaltValue = "ENCRYPTION_SALT_PLACEHOLDER";
    public static string Encrypt(string plainText, string? key = null)
    {
        using var aes = Aes.Create();
        aes.Key = GetKey(key);
        aes.GenerateIV();
        var iv = aes.IV;
        using var memoryStream = new MemoryStream();
        // For example, 5 UTF-8 bytes pad to one 16-byte block; adding the 16-byte IV gives 32
        // bytes, which is 44 Base64 characters.
        memoryStream.Write(iv, 0, iv.Length);
        using (var cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
        {
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            cryptoStream.Write(plainBytes, 0, plainBytes.Length);
        }
        return Convert.ToBase64String(memoryStream.ToArray());
    }

    public static string Decrypt(string cipherText, string? key = null)
    {
        var cipherBytes = Convert.FromBase64String(cipherText);
        using var aes = Aes.Create();
        aes.Key = GetKey(key);
        var iv = new byte[aes.BlockSize / 8];
        Array.Copy(cipherBytes, 0, iv, 0, iv.Length);
        aes.IV = iv;
        using var memoryStream = new MemoryStream();
        using (var cryptoStream = new CryptoStream(memoryStream, aes.CreateDecryptor(), CryptoStreamMode.Write))
        {
            cryptoStream.Write(cipherBytes, iv.Length, cipherBytes.Length - iv.Length);
        }
        return Encoding.UTF8.GetString(memoryStream.ToArray());
    }

    private static byte[] GetKey(string? key)
    {
        // ASPNETCORE_ENCRYPTION_KEY, when set, takes precedence over the key argument, so
        // encrypting and decrypting must run under the same environment.
        key = Environment.GetEnvironmentVariable("ASPNETCORE_ENCRYPTION_KEY") ?? key ?? BasicSaltValue;
        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(Encoding.UTF8.GetBytes(key));
    }
}
