using System.Security.Cryptography;
using System.Text;

namespace ObneVex.Infrastructure;

/// <summary>
/// The payment gateway's cipher: AES-128-CBC with the MD5 of the working key as key,
/// the bytes 0x00..0x0F as IV, PKCS7 padding, and the cipher text as lowercase hex.
/// </summary>
public static class CcAvenueCrypto
{
    private static readonly byte[] InitVector = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();

    public static string Encrypt(string plainText, string workingKey)
    {
        using var aes = CreateAes(workingKey);
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), InitVector, PaddingMode.PKCS7);
        return Convert.ToHexStringLower(cipher);
    }

    public static string Decrypt(string encryptedText, string workingKey)
    {
        using var aes = CreateAes(workingKey);
        var plain = aes.DecryptCbc(Convert.FromHexString(encryptedText), InitVector, PaddingMode.PKCS7);
        return Encoding.UTF8.GetString(plain);
    }

    private static Aes CreateAes(string workingKey)
    {
        var aes = Aes.Create();
        aes.Key = MD5.HashData(Encoding.UTF8.GetBytes(workingKey));
        return aes;
    }
}
