// Stand-in: the payment gateway API's cipher, for the local replacement of that API (development and tests).
using System.Security.Cryptography;
using System.Text;

namespace Gateways;

/// <summary>
/// AES-128-CBC; key = MD5 of the working key's UTF-8 bytes; IV = the bytes 0x00..0x0F; PKCS7
/// padding; cipher text as lowercase hex.
/// </summary>
public static class GatewayCipher
{
    private static readonly byte[] Iv = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();

    public static string Encrypt(string plainText, string workingKey)
    {
        using var aes = NewAes(workingKey);
        return Convert.ToHexStringLower(aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), Iv, PaddingMode.PKCS7));
    }

    /// <summary>Throws FormatException or CryptographicException on a text that does not decrypt.</summary>
    public static string Decrypt(string hex, string workingKey)
    {
        using var aes = NewAes(workingKey);
        return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromHexString(hex), Iv, PaddingMode.PKCS7));
    }

    private static Aes NewAes(string workingKey)
    {
        var aes = Aes.Create();
        aes.Key = MD5.HashData(Encoding.UTF8.GetBytes(workingKey));
        return aes;
    }
}
