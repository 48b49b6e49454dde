/*
 * Checks the crypto helpers through round trips and fixed values. These cover AvaAesCrypto string
 * encryption and random values, CryptoUtils hashes and RSA keys, and EncryptionUtils with a key
 * that is either passed in or taken from the environment.
 */
using System.Security.Cryptography;
using Alsano.CommonUtils.Misc;
using Alsano.CommonUtils.Misc.Crypto;

namespace Alsano.CommonUtils.Tests;

public class CryptoTests
{
    [Fact]
    public void AvaAesCryptoRoundTripsAndPassesPlainTextThrough()
    {
        var cipher = AvaAesCrypto.EncryptString("card 4111");

        Assert.NotEqual("card 4111", cipher);
        Assert.Equal("card 4111", AvaAesCrypto.DecryptString(cipher));
        // Text that is not a cipher comes back unchanged instead of failing.
        Assert.Equal("not encrypted", AvaAesCrypto.DecryptString("not encrypted"));
        var longText = "an account number of forty characters...";
        Assert.Equal(longText, AvaAesCrypto.DecryptString(AvaAesCrypto.EncryptString(longText)));
        Assert.Equal("card 4111", AvaAesCrypto.DecryptString(AvaAesCrypto.EncryptString("card 4111", 16, true), 16, true));
        Assert.Null(AvaAesCrypto.EncryptString(null));
        Assert.Equal(16, Convert.FromBase64String(AvaAesCrypto.GetNewRandom()).Length);
        // The default call gives 16 random bytes as Base64. With 32 and true, 32 bytes come back
        // as 64 upper-case hex digits.
        Assert.Matches("^[0-9A-F]{64}$", AvaAesCrypto.GetNewRandom(32, true));
    }

    [Fact]
    public async Task CryptoUtilsHashesSignsAndEncrypts()
    {
        // SHA-256 is returned as lower-case hex and MD5 as upper-case hex.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", await CryptoUtils.GetSha256HashAsync("abc"));
        Assert.Equal("900150983CD24FB0D6963F7D28E17F72", CryptoUtils.CalculateMd5Hash("abc"));

        CryptoUtils.RsaGenerateKeys(1024, out var privateKey, out var publicKey);
        var signature = CryptoUtils.RsaSign(privateKey, "pay 10");

        Assert.True(CryptoUtils.RsaVerifySign(publicKey, "pay 10", signature));
        Assert.False(CryptoUtils.RsaVerifySign(publicKey, "pay 99", signature));
        Assert.Equal("secret", CryptoUtils.RsaDecrypt(privateKey, CryptoUtils.RsaEncrypt(publicKey, "secret")));
        // The public key is XML whose private exponent D is empty.
        Assert.Contains("<D></D>", publicKey);
    }

    [Fact]
    public void EncryptionUtilsRoundTripsWithItsKey()
    {
        var cipher = EncryptionUtils.Encrypt("hello", "key-1");

        Assert.Equal("hello", EncryptionUtils.Decrypt(cipher, "key-1"));
        // Each call gives a new cipher for the same text and key.
        Assert.NotEqual(cipher, EncryptionUtils.Encrypt("hello", "key-1"));
        string wrongKey = null;
        try
        {
            wrongKey = EncryptionUtils.Decrypt(cipher, "key-2");
        }
        catch (CryptographicException)
        {
        }
        // A wrong key may either throw or yield other text, and the test accepts both.
        Assert.NotEqual("hello", wrongKey);

        Environment.SetEnvironmentVariable("ASPNETCORE_ENCRYPTION_KEY", "from-env");
        try
        {
            // With ASPNETCORE_ENCRYPTION_KEY set, Encrypt uses it instead of the key passed, as
            // the decrypt with from-env shows. The finally block clears the variable so later
            // tests are unaffected.
            cipher = EncryptionUtils.Encrypt("hello", "key-1");
        }
        finally
        {
            Environment.SetEnvironmentVariable("ASPNETCORE_ENCRYPTION_KEY", null);
        }
        Assert.Equal("hello", EncryptionUtils.Decrypt(cipher, "from-env"));
        // The overloads that take no key round-trip as well.
        Assert.Equal("hello", EncryptionUtils.Decrypt(EncryptionUtils.Encrypt("hello")));
    }
}
