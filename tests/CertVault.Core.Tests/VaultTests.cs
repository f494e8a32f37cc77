/*
 * Checks that PasswordCrypto restores the data under the right password, and that a wrong
 * password, a flipped bit and unencrypted input each throw CryptographicException.
 */
using System.Security.Cryptography;
using System.Text;
using CertVault.Core.Services;

namespace CertVault.Core.Tests;

public class VaultTests
{
    [Fact]
    public void EncryptsAndDecryptsOnlyWithTheRightPasswordAndIntactData()
    {
        var plain = Encoding.UTF8.GetBytes("[{\"Name\":\"db\",\"Value\":\"s3cret\"}]");

        var blob = PasswordCrypto.Encrypt(plain, "vault-pass");

        Assert.True(PasswordCrypto.IsEncrypted(blob));
        Assert.False(PasswordCrypto.IsEncrypted(plain));
        Assert.Equal(plain, PasswordCrypto.Decrypt(blob, "vault-pass"));
        Assert.Throws<CryptographicException>(() => PasswordCrypto.Decrypt(blob, "wrong"));
        // Flipping the lowest bit of the last byte must make decryption fail with the message
        // about a wrong password or a damaged file.
        blob[^1] ^= 0x01;
        var ex = Assert.Throws<CryptographicException>(() => PasswordCrypto.Decrypt(blob, "vault-pass"));
        Assert.Equal("Wrong password or the backup file is damaged.", ex.Message);
        Assert.Throws<CryptographicException>(() => PasswordCrypto.Decrypt(plain, "vault-pass"));
    }
}
