using ObneVex.Infrastructure;
using Xunit;

namespace ObneVex.Tests;

public class CcAvenueCryptoTests
{
    // Made with: printf '<plain>' | openssl enc -aes-128-cbc -K $(printf 'WorkingKey123' | md5sum | cut -c1-32)
    //   -iv 000102030405060708090a0b0c0d0e0f | xxd -p
    private const string Plain = "order_id=PAY_1&amount=150.00&billing_name=Dr A";
    private const string Cipher = "19659b36586835fcec1f7257984206ffe24a293faa5ebe0ab126f9dcc4f7e59a5551b7944dc4460912be7b28f4f4af01";

    [Fact]
    public void Decrypts_an_openssl_cipher_text_and_encrypts_it_back()
    {
        Assert.Equal(Plain, CcAvenueCrypto.Decrypt(Cipher, "WorkingKey123"));
        Assert.Equal(Cipher, CcAvenueCrypto.Encrypt(Plain, "WorkingKey123"));
    }
}
