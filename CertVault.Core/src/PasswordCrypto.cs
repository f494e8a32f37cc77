/*
 * Seals a byte array under a password with AES-256-GCM and opens it again, using a self-describing
 * layout: the four-byte Magic header, a 16-byte salt, a 12-byte nonce, the 16-byte tag, then
 * ciphertext of the plaintext's length. The key is derived per call with PBKDF2-SHA256 at 600,000
 * iterations from the stored salt. Magic is also passed as associated data so the header is
 * authenticated with the payload.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CertVault.Core.Services;

public static class PasswordCrypto
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("CVV1");
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    private const int Iterations = 600_000;

    /// <summary>
    /// 48 bytes is the smallest valid blob (4 + 16 + 12 + 16), which is what an empty plaintext
    /// produces.
    /// </summary>
    public static bool IsEncrypted(byte[] data) =>
        data.Length >= Magic.Length + SaltSize + NonceSize + TagSize && data.AsSpan(0, Magic.Length).SequenceEqual(Magic);

    public static byte[] Encrypt(byte[] plaintext, string password)
    {
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("A password is required.", nameof(password));

        // Fresh salt and nonce on every call make two encryptions of the same data under the same
        // password differ.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);

        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(key, TagSize))
            aes.Encrypt(nonce, plaintext, ciphertext, tag, Magic);
        CryptographicOperations.ZeroMemory(key);

        using var output = new MemoryStream();
        output.Write(Magic);
        output.Write(salt);
        output.Write(nonce);
        output.Write(tag);
        output.Write(ciphertext);
        return output.ToArray();
    }

    public static byte[] Decrypt(byte[] data, string password)
    {
        if (!IsEncrypted(data))
            throw new CryptographicException("This is not a password-protected CertVault backup.");

        int offset = Magic.Length;
        var salt = data.AsSpan(offset, SaltSize).ToArray(); offset += SaltSize;
        var nonce = data.AsSpan(offset, NonceSize).ToArray(); offset += NonceSize;
        var tag = data.AsSpan(offset, TagSize).ToArray(); offset += TagSize;
        var ciphertext = data.AsSpan(offset).ToArray();

        var key = Rfc2898DeriveBytes.Pbkdf2(password ?? string.Empty, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        var plaintext = new byte[ciphertext.Length];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(nonce, ciphertext, tag, plaintext, Magic);
            return plaintext;
        }
        catch (CryptographicException)
        {
            // A failed tag check cannot tell a wrong password from damaged bytes, so both get one
            // message.
            throw new CryptographicException("Wrong password or the backup file is damaged.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }
}
